using Core;
using RDM.FTC;
using System.Collections.ObjectModel;
using System.Reactive;
using System.Reactive.Linq;
using System.Reactive.Subjects;
using System.Windows.Input;
using RDM;
using ReactiveUI;

namespace AvaloniaCommon.ViewModels
{
    [Inject(typeof(FTC_Session))]
    public class FTC_SessionViewModel : ViewModel
    {
        /// <summary>
        /// Assigned in Initialize from Base, so it is unset until Initialize has run.
        /// </summary>
        protected FTC_Session Session;

        [Internal] public IProperty<ObservableCollection<ILogItem>> LogMessagesProperty;
        [Internal] public IProperty<ICommand> CancelProperty;
        [Internal] public IProperty<ICommand> CloseProperty;

        /// <summary>
        /// The log subscription, which the status window releases when it closes.
        /// </summary>
        public IDisposable? LogSubscription;

        [Internal]
        public ObservableCollection<ILogItem> LogMessages
        {
            get
            {
                return LogMessagesProperty.Value;
            }
            set
            {
                LogMessagesProperty.Value = value;
            }
        }

        public ICommand Cancel
        {
            get
            {
                return CancelProperty.Value;
            }
            set
            {
                CancelProperty.Value = value;
            }
        }

        public ICommand Close
        {
            get
            {
                return CloseProperty.Value;
            }
            set
            {
                CloseProperty.Value = value;
            }
        }
     
        public FTC_SessionViewModel()
        {
            LogMessagesProperty = AddCompileTimeProperty(nameof(LogMessages), new ObservableCollection<ILogItem>());
            CancelProperty = AddCompileTimeProperty<ICommand>(nameof(Cancel), null);
            CloseProperty = AddCompileTimeProperty<ICommand>(nameof(Close), null);
        }

        public override void Initialize()
        {
            base.Initialize();

            Session = Base<FTC_Session>();

            // Cancel wraps Session.Cancel as an async command. Its can-execute stream emits a
            // single true, so the command stays enabled for the life of the view model.
            Cancel = ReactiveCommand.CreateFromTask(() =>
            {
                return Session.Cancel();
            },
                Observable.Return(true).ObserveOn(RxApp.MainThreadScheduler));


            // Only Warning, Log, Error and Debug entries get through. Moving to the main-thread
            // scheduler first matters because OnLog adds to LogMessages, whose change
            // notifications reach bound UI controls.
            LogSubscription = Log.Stream.ObserveOn(RxApp.MainThreadScheduler).Where(i => (i.LogType == LogType.Warning) || (i.LogType == LogType.Log) ||
            (i.LogType == LogType.Error) || (i.LogType == LogType.Debug)).Subscribe(OnLog);
        }

        /// <summary>
        /// Appends each message in arrival order and never trims, so the list grows until the
        /// subscription is released.
        /// </summary>
        protected void OnLog(ILogItem msg)
        {
            LogMessages.Add(msg);
        }

        protected void CloseSession()
        {
            Session.Cancel();
        }
    }
}
