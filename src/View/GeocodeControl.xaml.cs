namespace GeocodeAddin.View
{
    /// <summary>
    /// The geocoding panel. Everything it shows and does goes through bindings to
    /// GeoCodeControlViewModel, so the code-behind only loads the XAML. The add-in class sets the
    /// DataContext to the view model and Tag to the docked window's IWindowInfo, which the close
    /// button hands to CloseCommand.
    /// </summary>
    public partial class GeocodeControl : System.Windows.Controls.UserControl
    {
        public GeocodeControl()
        {
            InitializeComponent();
        }
    }
}
