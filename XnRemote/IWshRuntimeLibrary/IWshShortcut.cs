/*
 * Declares, for COM interop, the Windows Script Host shortcut interface with only the members
 * AutoStarter uses. AutoStarter casts the object from WshShell.CreateShortcut to this type, sets
 * Description and TargetPath, then calls Save to write the .lnk file.
 */
namespace IWshRuntimeLibrary
{
    /// <summary>
    /// ComImport and the GUID bind this declaration to the existing COM interface rather than
    /// defining a new one.
    /// </summary>
    [System.Runtime.InteropServices.ComImport]
    [System.Reflection.DefaultMember("FullName")]
    [System.Runtime.InteropServices.Guid("F935DC23-1CF0-11D0-ADB9-00C04FD58A0B")]
    [System.Runtime.InteropServices.TypeIdentifier()]
    public interface IWshShortcut
    {
        string Description { [System.Runtime.InteropServices.DispId(1001)][return: System.Runtime.InteropServices.MarshalAs(System.Runtime.InteropServices.UnmanagedType.BStr)] get; [System.Runtime.InteropServices.DispId(1001)][param: System.Runtime.InteropServices.In][param: System.Runtime.InteropServices.MarshalAs(System.Runtime.InteropServices.UnmanagedType.BStr)] set; }

        string TargetPath { [System.Runtime.InteropServices.DispId(1005)][return: System.Runtime.InteropServices.MarshalAs(System.Runtime.InteropServices.UnmanagedType.BStr)] get; [System.Runtime.InteropServices.DispId(1005)][param: System.Runtime.InteropServices.In][param: System.Runtime.InteropServices.MarshalAs(System.Runtime.InteropServices.UnmanagedType.BStr)] set; }

        #region Methods
        [System.Runtime.InteropServices.DispId(2001)]
        void Save();
        #endregion
    }
}
