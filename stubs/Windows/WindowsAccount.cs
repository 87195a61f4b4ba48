// Stand-in for the Windows account SID and the pipe ACL, compiled into PocketCamera.exe only when
// not building on Windows. Mono leaves WindowsIdentity.GetCurrent().User unimplemented and its
// NamedPipeServerStream throws when handed any PipeSecurity; declared in namespace PocketCamera,
// these two are found before the System.Security.Principal and System.IO.Pipes types.
using System;
using System.IO.Pipes;
using System.Security.Principal;

namespace PocketCamera
{
    sealed class WindowsIdentity
    {
        public IdentityReference User { get { return new NTAccount(Environment.UserName); } }
        public static WindowsIdentity GetCurrent() { return new WindowsIdentity(); }
    }

    sealed class PipeSecurity
    {
        public void SetAccessRuleProtection(bool isProtected, bool preserveInheritance) { }
        public void AddAccessRule(PipeAccessRule rule) { }
        // null is the only pipe security that Mono takes.
        public static implicit operator System.IO.Pipes.PipeSecurity(PipeSecurity security) { return null; }
    }
}
