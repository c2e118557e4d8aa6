using System.Windows;

namespace GeocodeAddin.View
{
    /// <summary>
    /// Geocoding writes to a table that must have no pending edits, so the view model asks the user
    /// first whether to commit them, revert them, or not geocode. Result says which button closed
    /// the dialog.
    /// </summary>
    public partial class PendingEditsDialog : Window
    {
        public enum PendingEditsDialogResult
        {
            Commit,
            Revert,
            Cancel
        }

        public PendingEditsDialog(string message)
        {
            InitializeComponent();
            MessageText.Text = message;
        }

        /// <summary>
        /// Cancel until a button says otherwise, so closing the window any other way cancels.
        /// </summary>
        public PendingEditsDialogResult Result { get; private set; } = PendingEditsDialogResult.Cancel;

        private void Commit_Click(object sender, RoutedEventArgs e)
        {
            CloseWith(PendingEditsDialogResult.Commit);
        }

        private void Revert_Click(object sender, RoutedEventArgs e)
        {
            CloseWith(PendingEditsDialogResult.Revert);
        }

        private void Cancel_Click(object sender, RoutedEventArgs e)
        {
            CloseWith(PendingEditsDialogResult.Cancel);
        }

        private void CloseWith(PendingEditsDialogResult result)
        {
            Result = result;
            Close();
        }
    }
}
