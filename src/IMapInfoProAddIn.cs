namespace GeocodeAddin
{
    /// <summary>
    /// Interface implemented by MapInfo addins.
    /// </summary>
    public interface IMapInfoProAddIn
    {
        /// <summary>
        /// Called after the Add-In is loaded, gives the Add-In the instance of MapInfo.
        /// Gets called after MapInfo starts up to allow the Addin to be initialized.
        /// </summary>
        /// <param name="mapInfoApplication">The MapInfo Pro application COM instance.</param>
        /// <param name="mbxname">The mbx file that loaded the addin.</param>
        void Initialize(MapInfo.Types.IMapInfoPro mapInfoApplication, string mbxname);

        /// <summary>
        /// Called after the Add-In is uninitialized.
        /// </summary>
        void Unload();
    }
}
