/*
 * Awaits the first parsed UDP result whose packet has exactly the type asked for and that passes
 * the optional filter. It applies the optional timeout and the caller's cancellation token.
 */
using Core.Ext;
using System.Reactive.Linq;
using System.Reactive.Threading.Tasks;
using Core.Services;

namespace Core.Net.UDP;

public static class IObservableExt
{
    public static Task<UDPParser.Result> Receive<T>(this IObservable<UDPParser.Result> o, Func<UDPParser.Result, bool> req = null, CancellationToken c = default, TimeSpan?  timeout = null) where T : UDPPacket
    {
        return Receive(o, typeof(T), req, c, timeout);
    }
    
    public static Task<UDPParser.Result> Receive(this IObservable<UDPParser.Result> o, Type t, Func<UDPParser.Result, bool> req = null, CancellationToken c = default, TimeSpan?  timeout = null)
    {
        // An exact type comparison, so packets of a subclass of the requested type don't match.
        var r = o.Where(r => r.Packet.GetType().Equals(t)).OptionalWhere(req);
        // The task completes with the first match, and cancelling c cancels the task.
        return r.OptionalTimeout(timeout ?? TimeSpan.Zero).FirstAsync().ToTask(c);
    }
}
