/*
 * Lists message box button layouts and the results a box can return.
 */
namespace AvaloniaCommon.Dialogs;

public enum MessageBoxType { Ok = 0, YesNo = 1, }
public enum MessageBoxResult { Ok = 0, Yes = 1, No = 2, Cancel = 3 }
