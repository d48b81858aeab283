/*
 * Hands plain text, or an e-mail with one attachment, to the platform's sharing mechanism; the
 * attachment can be given as text or as raw bytes.
 */
using System.Threading.Tasks;

namespace LanteTra.Interfaces;

public interface IShareService
{
    Task ShareText(string text, string type="text/plain");
    Task ShareEMail(string subject, string body, string receiver, string attachmentFileName, string attachmentContent);
    Task ShareEMail(string subject, string body, string receiver, string attachmentFileName, byte[] attachmentContent);
}
