/*
 * Names four install states, valued zero to three in order.
 */
namespace MitaLia
{
    public enum InstallStatus
    {
        /// <summary>
        /// Value zero, so unassigned fields default to this.
        /// </summary>
        UnInstalled,

        Installed,

        Invalid,

        InstalledByDORDALIO
    }

}
