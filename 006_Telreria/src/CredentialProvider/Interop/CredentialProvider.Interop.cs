using System;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;

// These interfaces are defined with COM Interop here

namespace CredentialProvider.Interop {
  [ComImport]
  [Guid("D27C3481-5A1C-45B2-8AAA-C20EBBE8229E")]
  [InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
  // Credential provider "main" interface.
  public interface ICredentialProvider {
    // From ICredentialProvider
    [PreserveSig]
    [return: MarshalAs(UnmanagedType.Error)]
    [MethodImpl(MethodImplOptions.InternalCall)]
    int SetUsageScenario([In] _CREDENTIAL_PROVIDER_USAGE_SCENARIO cpus, [In] uint dwFlags);

    [PreserveSig]
    [return: MarshalAs(UnmanagedType.Error)]
    [MethodImpl(MethodImplOptions.InternalCall)]
    int SetSerialization([In] ref _CREDENTIAL_PROVIDER_CREDENTIAL_SERIALIZATION pcpcs);

    [PreserveSig]
    [return: MarshalAs(UnmanagedType.Error)]
    [MethodImpl(MethodImplOptions.InternalCall)]
    int Advise([In] [MarshalAs(UnmanagedType.Interface)] ICredentialProviderEvents pcpe, [In] uint upAdviseContext);

    [PreserveSig]
    [return: MarshalAs(UnmanagedType.Error)]
    [MethodImpl(MethodImplOptions.InternalCall)]
    int UnAdvise();

    [PreserveSig]
    [return: MarshalAs(UnmanagedType.Error)]
    [MethodImpl(MethodImplOptions.InternalCall)]
    int GetFieldDescriptorCount(out uint pdwCount);

    [PreserveSig]
    [return: MarshalAs(UnmanagedType.Error)]
    [MethodImpl(MethodImplOptions.InternalCall)]
    int GetFieldDescriptorAt([In] uint dwIndex, [Out] IntPtr ppcpfd);

    [PreserveSig]
    [return: MarshalAs(UnmanagedType.Error)]
    [MethodImpl(MethodImplOptions.InternalCall)]
    int GetCredentialCount(out uint pdwCount, out uint pdwDefault, out int pbAutoLogonWithDefault);

    [PreserveSig]
    [return: MarshalAs(UnmanagedType.Error)]
    [MethodImpl(MethodImplOptions.InternalCall)]
    int GetCredentialAt([In] uint dwIndex,
        [MarshalAs(UnmanagedType.Interface)] out ICredentialProviderCredential ppcpc);
  }

  // Definitions ended up in https://github.com/reactos/reactos/blob/master/sdk/include/psdk/ntsecapi.h (or
  // https://doxygen.reactos.org/d4/dcf/ntsecapi_8h.html or as text: https://doxygen.reactos.org/d4/dcf/ntsecapi_8h_source.html)
  // Pack(4) doesn't fulfill struct sizes, so using Pack(8) instead
  // 64 bits is not 4 aligned!
  // https://learn.microsoft.com/en-us/windows/win32/debug/pe-format
  [StructLayout(LayoutKind.Sequential, Pack = 8)]
  public struct _CREDENTIAL_PROVIDER_CREDENTIAL_SERIALIZATION {
    public uint ulAuthenticationPackage; // ULONG - uint = UINT32 = 32 bits
    public Guid clsidCredentialProvider;   // Is a GUID; always pass fields as GUID
    public uint cbSerialization; // ULONG
    public IntPtr rgbSerialization; // pointer into data structure has arbitrary size (32/64 bits)
  }

  [StructLayout(LayoutKind.Sequential, Pack = 8)]
  public struct _CREDENTIAL_PROVIDER_FIELD_DESCRIPTOR {
    public uint dwFieldID; // uint = UINT32 = 32 bits

    public _CREDENTIAL_PROVIDER_FIELD_TYPE cpft;

    // https://learn.microsoft.com/en-us/dotnet/framework/interop/how-to-marshal-a-string-as-an-lpwstr-pointer-to-a-unicode-string-buffer
    [MarshalAs(UnmanagedType.LPWStr)] public string pszLabel; // since string is a pointer the size is arbitrary (32/64 bits)

    public Guid guidFieldType; // Is a GUID; always pass fields as GUID
  }

  // Reference (limited): https://learn.microsoft.com/en-us/windows/win32/api/credentialprovider/ne-credentialprovider-_cpfis
  public enum _CREDENTIAL_PROVIDER_FIELD_INTERACTIVE_STATE {
    CPFIS_NONE,
    CPFIS_READONLY,
    CPFIS_DISABLED,
    CPFIS_FOCUSED, // Ellipsis value is not needed since it is private and only serve as boundary
  }

  // Reference (limited): https://learn.microsoft.com/en-us/windows/win32/api/credentialprovider/ne-credentialprovider-_cpfs
  public enum _CREDENTIAL_PROVIDER_FIELD_STATE {
    CPFS_HIDDEN,
    CPFS_DISPLAY_IN_SELECTED_TILE,
    CPFS_DISPLAY_IN_DESELECTED_TILE,
    CPFS_DISPLAY_IN_BOTH, // Ellipsis value is not needed since it is private and only serve as boundary
  }

  // Reference (limited): https://learn.microsoft.com/en-us/windows/win32/api/credentialprovider/ne-credentialprovider-_cpft
  public enum _CREDENTIAL_PROVIDER_FIELD_TYPE {
    CPFT_INVALID,
    CPFT_LARGE_TEXT,
    CPFT_SMALL_TEXT,
    CPFT_COMMAND_LINK,
    CPFT_EDIT_TEXT,
    CPFT_PASSWORD_TEXT,
    CPFT_TILE_IMAGE,
    CPFT_CHECKBOX,
    CPFT_COMBOBOX,
    CPFT_SUBMIT_BUTTON, // Ellipsis value is not needed since it is private and only serve as boundary
  }

  // Reference (limited): https://learn.microsoft.com/en-us/windows/win32/api/credentialprovider/ne-credentialprovider-credential_provider_get_serialization_response
  public enum _CREDENTIAL_PROVIDER_GET_SERIALIZATION_RESPONSE {
    CPGSR_NO_CREDENTIAL_NOT_FINISHED,
    CPGSR_NO_CREDENTIAL_FINISHED,
    CPGSR_RETURN_CREDENTIAL_FINISHED,
    CPGSR_RETURN_NO_CREDENTIAL_FINISHED, // Ellipsis value is not needed since it is private and only serve as boundary
  }

  // Reference (limited): https://learn.microsoft.com/en-us/windows/win32/api/credentialprovider/ne-credentialprovider-credential_provider_status_icon
  public enum _CREDENTIAL_PROVIDER_STATUS_ICON {
    CPSI_NONE,
    CPSI_ERROR,
    CPSI_WARNING,
    CPSI_SUCCESS, // Ellipsis value is not needed since it is private and only serve as boundary
  }

  // Reference (limited): https://learn.microsoft.com/en-us/windows/win32/api/credentialprovider/ne-credentialprovider-_cpus
  public enum _CREDENTIAL_PROVIDER_USAGE_SCENARIO {
    CPUS_INVALID,
    CPUS_LOGON,
    CPUS_UNLOCK_WORKSTATION,
    CPUS_CHANGE_PASSWORD,
    CPUS_CREDUI,
    CPUS_PLAP
  }

  // Reference (limited): https://learn.microsoft.com/en-us/windows/win32/api/credentialprovider/nn-credentialprovider-icredentialprovidercredential
  [ComImportAttribute()]
  [InterfaceTypeAttribute(ComInterfaceType.InterfaceIsIUnknown)]
  [Guid(
      "63913a93-40c1-481a-818d-4072ff8c70cc") /* __uuidof(ICredentialProviderCredential); For Managed; */]
  public interface ICredentialProviderCredential {
    [PreserveSig]
    [return: MarshalAs(UnmanagedType.Error)]
    [MethodImpl(MethodImplOptions.InternalCall)]
    int Advise([In] [MarshalAsAttribute(UnmanagedType.Interface)] ICredentialProviderCredentialEvents pcpce);

    [PreserveSig]
    [return: MarshalAs(UnmanagedType.Error)]
    [MethodImpl(MethodImplOptions.InternalCall)]
    int UnAdvise();

    [PreserveSig]
    [return: MarshalAs(UnmanagedType.Error)]
    [MethodImpl(MethodImplOptions.InternalCall)]
    int SetSelected(out int pbAutoLogon);

    [PreserveSig]
    [return: MarshalAs(UnmanagedType.Error)]
    [MethodImpl(MethodImplOptions.InternalCall)]
    int SetDeselected();

    [PreserveSig]
    [return: MarshalAs(UnmanagedType.Error)]
    [MethodImpl(MethodImplOptions.InternalCall)]
    int GetFieldState([In] uint dwFieldID, out _CREDENTIAL_PROVIDER_FIELD_STATE pcpfs,
        out _CREDENTIAL_PROVIDER_FIELD_INTERACTIVE_STATE pcpfis);

    [PreserveSig]
    [return: MarshalAs(UnmanagedType.Error)]
    [MethodImpl(MethodImplOptions.InternalCall)]
    int GetStringValue([In] uint dwFieldID, [MarshalAs(UnmanagedType.LPWStr)] out string ppsz);

    [PreserveSig]
    [return: MarshalAs(UnmanagedType.Error)]
    [MethodImpl(MethodImplOptions.InternalCall)]
    int GetBitmapValue([In] uint dwFieldID, [Out] IntPtr /* HBITMAP **/ phbmp);

    [PreserveSig]
    [return: MarshalAs(UnmanagedType.Error)]
    [MethodImpl(MethodImplOptions.InternalCall)]
    int GetCheckboxValue([In] uint dwFieldID, out int pbChecked, [MarshalAs(UnmanagedType.LPWStr)] out string ppszLabel);

    [PreserveSig]
    [return: MarshalAs(UnmanagedType.Error)]
    [MethodImpl(MethodImplOptions.InternalCall)]
    int GetSubmitButtonValue([In] uint dwFieldID, out uint /* DWORD* */ pdwAdjacentTo);

    [PreserveSig]
    [return: MarshalAs(UnmanagedType.Error)]
    [MethodImpl(MethodImplOptions.InternalCall)]
    int GetComboBoxValueCount([In] uint dwFieldID,
        out uint /* DWORD* */ pcItems, out uint /* DWORD* */ pdwSelectedItem);

    [PreserveSig]
    [return: MarshalAs(UnmanagedType.Error)]
    [MethodImpl(MethodImplOptions.InternalCall)]
    int GetComboBoxValueAt([In] uint dwFieldID, uint dwItem,
        [MarshalAs(UnmanagedType.LPWStr)] out string ppszItem);

    [PreserveSig]
    [return: MarshalAs(UnmanagedType.Error)]
    [MethodImpl(MethodImplOptions.InternalCall)]
    int SetStringValue([In] uint dwFieldID, [In, MarshalAs(UnmanagedType.LPWStr)] string psz);

    [PreserveSig]
    [return: MarshalAs(UnmanagedType.Error)]
    [MethodImpl(MethodImplOptions.InternalCall)]
    int SetCheckboxValue([In] uint dwFieldID, [In] int bChecked);

    [PreserveSig]
    [return: MarshalAs(UnmanagedType.Error)]
    [MethodImpl(MethodImplOptions.InternalCall)]
    int SetComboBoxSelectedValue([In] uint dwFieldID, [In] uint dwSelectedItem);

    [PreserveSig]
    [return: MarshalAs(UnmanagedType.Error)]
    [MethodImpl(MethodImplOptions.InternalCall)]
    int CommandLinkClicked([In] uint dwFieldID);

    // https://learn.microsoft.com/en-us/windows/win32/api/credentialprovider/nf-credentialprovider-icredentialprovidercredential-getserialization
    [PreserveSig]
    [return: MarshalAs(UnmanagedType.Error)]
    [MethodImpl(MethodImplOptions.InternalCall)]
    int GetSerialization(
        out _CREDENTIAL_PROVIDER_GET_SERIALIZATION_RESPONSE pcpgsr, out _CREDENTIAL_PROVIDER_CREDENTIAL_SERIALIZATION pcpcs,
        [MarshalAs(UnmanagedType.LPWStr)] out string ppszOptionalStatusText, out _CREDENTIAL_PROVIDER_STATUS_ICON pcpsiOptionalStatusIcon);

    [PreserveSig]
    [return: MarshalAs(UnmanagedType.Error)]
    [MethodImpl(MethodImplOptions.InternalCall)]
    int ReportResult([In] int ntsStatus, [In] int ntsSubstatus, [MarshalAs(UnmanagedType.LPWStr)] out string ppszOptionalStatusText,
        out _CREDENTIAL_PROVIDER_STATUS_ICON pcpsiOptionalStatusIcon);
  }
}
