namespace DRARORO.ALM.CredentialManager.Settings
{    
    /// <summary>
    /// Medium, Low and High take 0, 1 and 2 in declaration order, so reordering changes stored
    /// values.
    /// </summary>
    public enum AutologonSecurityLevel
    {
        //Pops up a request to approve or deny a digital signature or ActiveX control.
        Medium,

        //Runs ActiveX controls and plug-ins without prompting.
        //Only sites in the Trusted sites zone can be authenticated automatically.
        //All other sites will use Medium security settings.
        Low,

        //Disables ActiveX controls and plug-ins that do not appear on the Trusted sites list.
        //Pops up a request to approve or deny a digital signature or ActiveX control.
        High,

        /// <summary>
        /// Default is an alias of Low, not a distinct level.
        /// </summary>
        Default = Low
    }    
}
