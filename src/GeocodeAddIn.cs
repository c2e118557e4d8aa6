using System;
using System.Collections.Generic;
using GeocodeAddin.Model;
using GeocodeAddin.Properties;
using GeocodeAddin.View;
using GeocodeAddin.ViewModel;
using MapInfo.MiPro.micm;
using MapInfo.MiPro.MiLiApiClient;
using MapInfo.Types;
using MapInfo.Types.AddInBase;

namespace GeocodeAddin
{
    /// <summary>
    /// The add-in's start: the host creates it, calls Initialize once it is loaded and Unload
    /// before it lets it go. The panel is WPF, so it is made and released only in methods of its
    /// own: neither a field nor Initialize or Unload mentions a WPF type, and the add-in loads and
    /// unloads even where WPF cannot run.
    /// </summary>
    public class GeocodeAddIn : MapInfoProAddInBase, IMapInfoProAddIn
    {
        private IMapInfoPro _pro;
        private GeoCodeControlViewModel _viewModel;
        private IWindowInfo _windowInfo;

        public void Initialize(IMapInfoPro mapInfoApplication, string mbxname)
        {
            _pro = mapInfoApplication;
            MiApplication.MiApp = mapInfoApplication;
            MiTableListManager.Instance.Start();
            _pro.AddCommand(Resources.Title, new DelegateCommand(o => OpenPanel()));
            _pro.LiApiCredentialsChanged += Pro_LiApiCredentialsChanged;
            LogEvent(Constants.MiSGcInitEvent, new Dictionary<string, string>());
        }

        public void Unload()
        {
            if (_windowInfo != null)
            {
                ClosePanel();
            }
            MiTableListManager.Instance.Stop();
            _pro.LiApiCredentialsChanged -= Pro_LiApiCredentialsChanged;
            LogEvent(Constants.MiSGcUnloadEvent, new Dictionary<string, string>());
            _pro = null;
        }

        /// <summary>
        /// Docks a new panel, or refreshes the one already shown so its table lists are read again.
        /// The panel's close button hands the docked window to the view model's CloseCommand
        /// through the view's Tag.
        /// </summary>
        private void OpenPanel()
        {
            if (_windowInfo != null)
            {
                _viewModel.Refresh();
                return;
            }
            _viewModel = new GeoCodeControlViewModel();
            var view = new GeocodeControl { DataContext = _viewModel };
            _windowInfo = _pro.DockWindow(view, Resources.Title);
            view.Tag = _windowInfo;
            _windowInfo.Closed += WindowInfo_Closed;
            LogEvent(Constants.MiSGcWindowOpen, new Dictionary<string, string>());
        }

        /// <summary>
        /// A task still running would write into tables the host is about to let go.
        /// </summary>
        private void ClosePanel()
        {
            _viewModel.CancelGeocoding();
            _viewModel.CloseWindow(_windowInfo);
        }

        private void WindowInfo_Closed(object sender, EventArgs e)
        {
            _windowInfo.Closed -= WindowInfo_Closed;
            _windowInfo = null;
            _viewModel = null;
            LogEvent(Constants.MiSGcWindowClose, new Dictionary<string, string>());
        }

        /// <summary>
        /// The registered token is the process's, not the panel's: it is dropped even with no panel
        /// open, so the next task asks the host for the token again.
        /// </summary>
        private void Pro_LiApiCredentialsChanged(object sender, LiApiCredentialsEventArgs e)
        {
            if (_windowInfo != null)
            {
                InvalidateCredentials(e.EventType);
            }
            else
            {
                CredentialManager.DefaultCredentialManager.Credentials.Remove(CommerceCloudApiUris.BaseUri, "LiApiToken");
            }
        }

        private void InvalidateCredentials(LiApiCredentialsEventArgs.LiApiEventType eventType)
        {
            _viewModel.InvalidateLiApiCredentials(eventType);
        }
    }
}
