/*
 * Lists test states, from scheduled and running to passed or failed.
 */
namespace Core.NewTest {
  public enum StatusType {
    Scheduled,
    Running,
    Passed,
    Failed
  }
}
