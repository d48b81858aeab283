using System;
using Avalonia.Controls;
using LanteTra.ViewModels;

namespace LanteTra.Views
{
    /// <summary>
    /// Empty base that ties a view type to a ViewModelBase type.
    /// </summary>
    public class ViewBase<TViewModel> : UserControl
        where TViewModel : ViewModelBase
    {
        private TViewModel? viewModel;

        /// <summary>
        /// The view model is the DataContext; any other DataContext reads as null.
        /// </summary>
        public TViewModel? ViewModel
        {
            get => DataContext as TViewModel;
            set => DataContext = value;
        }

        protected override void OnDataContextChanged(EventArgs e)
        {
            base.OnDataContextChanged(e);
            var oldViewModel = viewModel;
            viewModel = DataContext as TViewModel;
            if (!ReferenceEquals(oldViewModel, viewModel))
                OnViewModelChanged(oldViewModel, viewModel);
        }

        /// <summary>
        /// Called when the DataContext changes from one view model to another (either may be null).
        /// </summary>
        protected virtual void OnViewModelChanged(TViewModel? oldViewModel, TViewModel? newViewModel)
        {
        }
    }
}
