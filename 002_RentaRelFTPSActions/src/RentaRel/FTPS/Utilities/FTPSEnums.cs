namespace RentaRel.FTPS.Utilities
{
    /// <summary>
    /// How an FTP proxy is asked for the server, as FTPSConnectAction names them.
    /// </summary>
    internal enum FTPSProxyType
    {
        None,
        UserSite,
        Site,
        Open,
        UserPass,
        Transparent,
    }

    /// <summary>
    /// The certificate file formats FtpsErrorCodeHelper knows load errors for.
    /// </summary>
    internal enum FtpsCertificateType
    {
        Pem,
        Pfx,
        Spc,
    }
}
