using System;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;

namespace CredentialProvider.Interop {
  // The host's callback to a provider (credentialprovider.h); the vtable order must match.
  [ComImport]
  [Guid("34201E5A-A787-41A3-A5A4-BD6DCF2A854E")]
  [InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
  public interface ICredentialProviderEvents {
    [PreserveSig]
    [return: MarshalAs(UnmanagedType.Error)]
    [MethodImpl(MethodImplOptions.InternalCall)]
    int CredentialsChanged([In] uint upAdviseContext);
  }

  // The host's callback to a credential (credentialprovider.h); the vtable order must match.
  [ComImport]
  [Guid("FA6FA76B-66B7-4B11-95F1-86171118E816")]
  [InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
  public interface ICredentialProviderCredentialEvents {
    [PreserveSig]
    [return: MarshalAs(UnmanagedType.Error)]
    [MethodImpl(MethodImplOptions.InternalCall)]
    int SetFieldState([In, MarshalAs(UnmanagedType.Interface)] ICredentialProviderCredential pcpc, [In] uint dwFieldID, [In] _CREDENTIAL_PROVIDER_FIELD_STATE cpfs);

    [PreserveSig]
    [return: MarshalAs(UnmanagedType.Error)]
    [MethodImpl(MethodImplOptions.InternalCall)]
    int SetFieldInteractiveState([In, MarshalAs(UnmanagedType.Interface)] ICredentialProviderCredential pcpc, [In] uint dwFieldID, [In] _CREDENTIAL_PROVIDER_FIELD_INTERACTIVE_STATE cpfis);

    [PreserveSig]
    [return: MarshalAs(UnmanagedType.Error)]
    [MethodImpl(MethodImplOptions.InternalCall)]
    int SetFieldString([In, MarshalAs(UnmanagedType.Interface)] ICredentialProviderCredential pcpc, [In] uint dwFieldID, [In, MarshalAs(UnmanagedType.LPWStr)] string psz);

    [PreserveSig]
    [return: MarshalAs(UnmanagedType.Error)]
    [MethodImpl(MethodImplOptions.InternalCall)]
    int SetFieldCheckbox([In, MarshalAs(UnmanagedType.Interface)] ICredentialProviderCredential pcpc, [In] uint dwFieldID, [In] int bChecked, [In, MarshalAs(UnmanagedType.LPWStr)] string pszLabel);

    [PreserveSig]
    [return: MarshalAs(UnmanagedType.Error)]
    [MethodImpl(MethodImplOptions.InternalCall)]
    int SetFieldBitmap([In, MarshalAs(UnmanagedType.Interface)] ICredentialProviderCredential pcpc, [In] uint dwFieldID, [In] IntPtr hbmp);

    [PreserveSig]
    [return: MarshalAs(UnmanagedType.Error)]
    [MethodImpl(MethodImplOptions.InternalCall)]
    int SetFieldComboBoxSelectedItem([In, MarshalAs(UnmanagedType.Interface)] ICredentialProviderCredential pcpc, [In] uint dwFieldID, [In] uint dwSelectedItem);

    [PreserveSig]
    [return: MarshalAs(UnmanagedType.Error)]
    [MethodImpl(MethodImplOptions.InternalCall)]
    int DeleteFieldComboBoxItem([In, MarshalAs(UnmanagedType.Interface)] ICredentialProviderCredential pcpc, [In] uint dwFieldID, [In] uint dwItem);

    [PreserveSig]
    [return: MarshalAs(UnmanagedType.Error)]
    [MethodImpl(MethodImplOptions.InternalCall)]
    int AppendFieldComboBoxItem([In, MarshalAs(UnmanagedType.Interface)] ICredentialProviderCredential pcpc, [In] uint dwFieldID, [In, MarshalAs(UnmanagedType.LPWStr)] string pszItem);

    [PreserveSig]
    [return: MarshalAs(UnmanagedType.Error)]
    [MethodImpl(MethodImplOptions.InternalCall)]
    int SetFieldSubmitButton([In, MarshalAs(UnmanagedType.Interface)] ICredentialProviderCredential pcpc, [In] uint dwFieldID, [In] uint dwAdjacentTo);

    [PreserveSig]
    [return: MarshalAs(UnmanagedType.Error)]
    [MethodImpl(MethodImplOptions.InternalCall)]
    int OnCreatingWindow(out IntPtr phwndOwner);
  }
}
