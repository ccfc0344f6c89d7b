/*
 * Turns integer codes reported by the TLS layer into short English reasons for logs and error
 * messages. The caller picks the method by where the code came from: a connection-level SSL error,
 * a certificate validation failure, or a failure while loading a PEM, PFX or SPC certificate.
 * GetCertLoadError routes to one of three private tables by certificate type. No state is kept, so
 * the methods can be called in any order and each result depends only on its arguments. Unmatched
 * codes never throw; they come back as a fixed fallback string.
 */
using System;
using System.Collections.Generic;

namespace RentaRel.FTPS.Utilities
{
  /// <summary>
  /// Static with default internal access, so only code in this assembly can call it.
  /// </summary>
  static class FtpsErrorCodeHelper
  {
    /// <summary>
    /// Looks the code up in a switch and returns the matching label. The fallback is "Unknown", not
    /// the "Unknown error" used by the load tables, so callers that compare the returned text must
    /// expect both.
    /// </summary>
    public static string GetSslErrorReason(int errorCode)
    {
      //https://www.secureblackbox.com/docs/netfw/ssl/category/SecureBlackbox.SSLErrorCode.html
      string reason = "Unknown";

      // There is no default branch, so the "Unknown" set above stays for any unlisted code. For
      // example, 75787 yields "SSL Certificate Expired" while 75802 yields "Unknown".
      switch (errorCode)
      {
          case 73728:
              reason = "Facility SSL";
              break;
          case 75791:
              reason = "Access Denied";
              break;
          case 75784:
              reason = "Bad Certificate";
              break;
          case 75778:
              reason = "Bad Record MAC";
              break;
          case 75787:
              reason = "SSL Certificate Expired";
              break;
          case 75786:
              reason = "Certificate Revoked";
              break;
          case 75788:
              reason = "Certificate Unknown";
              break;
          case 75800:
              reason = "Close Notify";
              break;
          case 73729:
              reason = "Connection Cancelled By User";
              break;
          case 75792:
              reason = "Decode Error";
              break;
          case 75781:
              reason = "Decompression Failure";
              break;
          case 75793:
              reason = "Decrypt Errpr";
              break;
          case 75779:
              reason = "Decryption Failed";
              break;
          case 75794:
              reason = "Export Restriction";
              break;
          case 75782:
              reason = "Handshake Failure";
              break;
          case 75789:
              reason = "Illegal Parameter";
              break;
          case 75796:
              reason = "Insufficient Security";
              break;
          case 75797:
              reason = "Internal Error";
              break;
          case 75783:
              reason = "No Certificate";
              break;
          case 75799:
              reason = "No Renegotiation";
              break;
          // The same value 2048 means a blocked certificate in GetCertificateInvalidReason, so a
          // code must be passed to the method that matches its source.
          case 2048:
              reason = "Protocol Error Flag";
              break;
          case 75795:
              reason = "Protocol Version";
              break;
          case 75780:
              reason = "Record Overflow";
              break;
          case 73730:
              reason = "Timeout";
              break;
          case 75777:
              reason = "Unexpected Message";
              break;
          case 75790:
              reason = "Unknown Certificate Authority";
              break;
          case 75801:
              reason = "Unknown Protocol Error";
              break;
          case 75785:
              reason = "Unsupported Certificate";
              break;
          case 73731:
              reason = "Unsupported MAC Algorithm";
              break;
          case 75798:
              reason = "User Canceled";
              break;
      }

      return reason;
    }

    /// <summary>
    /// Maps one certificate validation reason code to a sentence, falling back to "Unknown" like
    /// GetSslErrorReason.
    /// </summary>
    public static string GetCertificateInvalidReason(int reasonCode)
    {
      //https://www.secureblackbox.com/docs/netfw/ssl/trait/NotificationCertificateValidationFailed.html#CertificateValidationErrorType
        var reason = "Unknown";
            // Every case is a single power of two from 1 to 2048, and the switch compares whole
            // values. A code with several bits set, such as 12 (4 + 8), matches no case and
            // returns "Unknown" rather than either reason.
            switch (reasonCode)
            {
                case 1:
                    reason = "Invalid certificate format or certificate is corrupted";
                    break;
                case 2:
                    reason = "Certificate is revoked by Issuer";
                    break;
                case 4:
                    reason = "Certificate is not valid yet";
                    break;
                case 8:
                    reason = "Certificate is expired";
                    break;
                case 16:
                    reason = "Certificate contains invalid digital signature, it could be corrupted";
                    break;
                case 32:
                    reason = "Issuer (CA) certificate was not found";
                    break;
                case 64:
                    reason = "Issuer (CA) certificate was found but it's key usage fields don't allow use of this certificate for signing other certificates";
                    break;
                case 128:
                    reason = "Certificate Revocation List for this certificate could not be retrieved and/or validated";
                    break;
                case 256:
                    reason = "OCSP response for this certificate could not be retrieved and/or validated";
                    break;
                case 512:
                    reason = "Provided certificate doesn't include the specified name and / or IP address. Either the remote side in TLS or sender in S/MIME is misconfigured, or the certificate is misused by the remote side or sender, or authenticity of the remote side or sender is forged";
                    break;
                case 1024:
                    reason = "Provided certificate may not be used for chosen activity (identifying TLS server or client or S/MIME message sender)";
                    break;
                // This is the highest value in the table, so any code above 2048 falls back to
                // "Unknown".
                case 2048:
                    reason = "Provided certificate has been found in the list of blocked certificates";
                    break;
                    
            }
            return reason;
    }

    /// <summary>
    /// Chooses the message table by certificate type, because each format has its own set of load
    /// error codes.
    /// </summary>
    public static string GetCertLoadError(FtpsCertificateType certificateType, int errorCode)
    {
      // Each listed case returns directly, so no break is needed. Any other certificate type value
      // leaves the switch and reaches the fallback below.
      switch (certificateType)
      {
              case FtpsCertificateType.Pem:
          return PemCertLoadError(errorCode);
              case FtpsCertificateType.Pfx:
          return PfxCertLoadError(errorCode);
              case FtpsCertificateType.Spc:
          return SpcCertLoadError(errorCode);
      }
      // Returned for certificate types without a table, whatever the error code.
      return "Unknown error";
    }

    /// <summary>
    /// This is the only load table that treats 0 as success. Here 0 gives "Ok", while the PFX and
    /// SPC tables return "Unknown error" for 0.
    /// </summary>
    private static string PemCertLoadError(int errorCode)
    {
      // Always overwritten, since the default branch assigns a value on every path through the
      // switch.
      var reason = string.Empty;
      switch (errorCode)
      {
          case 7425:
              reason = "Invalid format";
              break;
          case 7426:
              reason = "Invalid passphrase";
              break;
          case 7427:
              reason = "Not enough space";
              break;
          case 7428:
              reason = "Unknown cipher";
              break;
          // Lets a caller pass a successful load result through the same lookup and get a readable
          // status instead of the fallback.
          case 0:
              reason = "Ok";
              break;
          // Codes other than 0 and 7425 to 7428 land here; for example, 7429 returns "Unknown
          // error".
          default:
              reason = "Unknown error";
              break;
      }

      return reason;
    }

    /// <summary>
    /// Maps PFX load codes. The listed cases cover each value from 7937 to 7958, so anything
    /// outside that range, including 0, returns "Unknown error".
    /// </summary>
    private static string PfxCertLoadError(int errorCode)
    {
        //https://www.secureblackbox.com/docs/netfw/pfx/category/SecureBlackbox.PFXErrorCode.html
        var reason = string.Empty;
        switch (errorCode)
        {
            case 7956:
                reason = "Buffer too small";
                break;
            case 7948:
                reason = "Internal error";
                break;
            case 7937:
                reason = "Buffer doesn't contain a valid PFX sequence";
                break;
            case 7942:
                reason = "AuthenicatedSafe part of PFX message is invalid";
                break;
            case 7950:
                reason = "The certificate contained in the PFX message has invalid format";
                break;
            case 7941:
                reason = "PFX message contains invalid content";
                break;
            case 7957:
                reason = "Invalid CRL bag";
                break;
            case 7939:
                reason = "Some parameters of the PFX message are invalid";
                break;
            case 7953:
                reason = "MAC verification failed";
                break;
            case 7943:
                reason = "MAC part of PFX message is invalid";
                break;
            case 7955:
                reason = "Invalid password was specified. Cannot decrypt certificate";
                break;
            case 7949:
                reason = "PBE algorithm params (iteration count and salt) are invalid";
                break;
            case 7952:
                reason = "The private key contained in PFX message has invalid format";
                break;
            case 7945:
                reason = "The entity located in PFX message has invalid format";
                break;
            case 7944:
                reason = "The entity located in PFX message has invalid content type";
                break;
            // Codes 7946 and 7952 return the same text, so the message alone does not tell these
            // two codes apart; log the number as well if the distinction matters.
            case 7946:
                reason = "The private key contained in PFX message has invalid format";
                break;
            case 7940:
                reason = "PFX message version is invalid";
                break;
            case 7954:
                reason = "Nothing to save";
                break;
            case 7938:
                reason = "The PFX message doesn't contain any certificate";
                break;
            case 7947:
                reason = "Unknown PBE algorithm was used to encrypt the message";
                break;
            case 7951:
                reason = "The certificate contained in PFX message has unsupported type";
                break;
            case 7958:
                reason = "Unsupported CRL type";
                break;
            // The empty string set above is replaced here too, so this method never returns an
            // empty string.
            default:
                reason = "Unknown error";
                break;
        }
        return reason;
    }

    /// <summary>
    /// Holds a single known code, 20487. Every other value, including 0, gives "Unknown error".
    /// </summary>
    private static string SpcCertLoadError(int errorCode)
    {
        //https://www.secureblackbox.com/docs/netfw/spc/category/SecureBlackbox.SPCErrorCode.html
        var reason = string.Empty;
        switch (errorCode)
        {
            case 20487:
                reason = "Buffer is too small";
                break;
            // Also reached for any code that belongs to the PEM or PFX tables, since each private
            // method only knows its own format's codes.
            default:
                reason = "Unknown error";
                break;
        }
        return reason;
    }

  }
}
