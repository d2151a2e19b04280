/*
 * Declares callback signatures for setting a progress maximum, updating a progress value and
 * passing a text message, in three sets that differ only in name.
 */
namespace Intel.GALDETRO.Hardware.EEproms
{
    // 5G_U1 delegates
    public delegate void _U5G_e_SetProgressBar(int n);

    public delegate void _U5G_e_UpdateProgressBar(int n);

    public delegate void _U5G_e_SendMessage(string s);

    public delegate void _VRM_12_5_e_SetProgressBar(int n);

    public delegate void _VRM_12_5_e_UpdateProgressBar(int n);

    public delegate void _VRM_12_5_e_SendMessage(string s);

    public delegate void SetProgressBar(int n);

    public delegate void UpdateProgressBar(int n);

    public delegate void SendMessage(string message);
}
