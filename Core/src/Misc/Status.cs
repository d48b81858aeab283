/*
 * Lists the outcomes of an operation: still running, finished, failed or canceled.
 */
namespace Core.Misc {
  public enum Status {
    Running, Finished, Failed, Canceled
  }
}
