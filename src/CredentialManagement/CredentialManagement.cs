/*
 * Declares the credential enums and the internal prompt contract that the credential code shares.
 * A prompt shows a dialog, optionally owned by a window handle, and returns a DialogResult. It
 * also exposes the user name, the password in plain and secure form, the captions, the
 * save-checkbox state and an error code.
 */
using System;
using System.Security;

namespace CredentialManagement
{
    #region Enums

    public enum DialogResult
    {
        None = 0,
        OK = 1,
        Cancel = 2
    }

    /// <summary>
    /// The persistence and credential-type values are uint-backed.
    /// </summary>
    public enum PersistanceType : uint
    {
        Session = 1,
        LocalComputer = 2,
        Enterprise = 3
    }

    public enum CredentialType : uint
    {
        None = 0,
        Generic = 1,
        DomainPassword = 2,
        DomainCertificate = 3,
        DomainVisiblePassword = 4
    }

    #endregion

    /// <summary>
    /// The prompt extends IDisposable, so whoever creates a prompt owns it and should dispose it
    /// after reading its results.
    /// </summary>
    internal interface ICredentialsPrompt : IDisposable
    {
        DialogResult ShowDialog();
        DialogResult ShowDialog(IntPtr owner);

        string Username { get; set; }
        string Password { get; set; }
        SecureString SecurePassword { get; set; }
        string Title { get; set; }
        string Message { get; set; }
        bool SaveChecked { get; set; }
        bool GenericCredentials { get; set; }
        bool ShowSaveCheckBox { get; set; }
        int ErrorCode { get; set; }
    }
}
