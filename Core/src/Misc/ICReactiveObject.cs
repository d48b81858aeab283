/*
 * Declares a disposable object that raises property changing and changed notifications;
 * RaiseAndSetIfChanged takes the field by ref, and when the name is omitted the compiler fills in
 * the calling member's name.
 */
using System;
using System.ComponentModel;
using System.Runtime.CompilerServices;

namespace Core.Misc {
  public interface ICReactiveObject : INotifyPropertyChanged, INotifyPropertyChanging, IDisposable {
    event PropertyChangedEventHandler? PropertyChanged;
    event PropertyChangingEventHandler? PropertyChanging;
    void RaisePropertyChanged(string propertyName);
    void RaisePropertyChanging(string propertyName);
    void RaiseAndSetIfChanged<T>(ref T field, T value, [CallerMemberName] string propertyName = null!);
  }
}
