// Stand-in for Windows PowerShell, which this machine lacks. It runs only the one script the host
// runs, initialize-user.ps1, by carrying out its three steps: a self-signed certificate in
// identity.pfx under a random password (made with openssl, in the old PBE that Mono loads), that
// password under DPAPI (CurrentUser) in identity.key, and a random host-id.txt, all in the local
// data folder under PocketCamera. It exits non-zero when a step fails.
using System;
using System.Diagnostics;
using System.IO;
using System.Security.Cryptography;
using System.Text;

static class PowerShell
{
    static int Main(string[] args)
    {
        int file = Array.IndexOf(args, "-File");
        if (file < 0 || file + 1 >= args.Length || Path.GetFileName(args[file + 1]) != "initialize-user.ps1")
        {
            Console.Error.WriteLine("This stand-in runs only -File initialize-user.ps1");
            return 1;
        }
        try
        {
            string folder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "PocketCamera");
            Directory.CreateDirectory(folder);
            byte[] secret = new byte[24], id = new byte[4];
            using (RandomNumberGenerator rng = RandomNumberGenerator.Create()) { rng.GetBytes(secret); rng.GetBytes(id); }
            string password = Convert.ToBase64String(secret);
            string key = Path.Combine(folder, "identity-key.pem"), certificate = Path.Combine(folder, "identity-cert.pem");
            try
            {
                OpenSsl("req -x509 -newkey rsa:2048 -nodes -subj /CN=PocketCamera -days 3650 -keyout \"" + key + "\" -out \"" + certificate + "\"", password);
                OpenSsl("pkcs12 -export -in \"" + certificate + "\" -inkey \"" + key + "\" -out \"" + Path.Combine(folder, "identity.pfx") +
                    "\" -passout env:PFX_PASSWORD -keypbe PBE-SHA1-3DES -certpbe PBE-SHA1-3DES -macalg sha1", password);
            }
            finally { File.Delete(key); File.Delete(certificate); }
            File.WriteAllBytes(Path.Combine(folder, "identity.key"), ProtectedData.Protect(Encoding.UTF8.GetBytes(password), null, DataProtectionScope.CurrentUser));
            File.WriteAllText(Path.Combine(folder, "host-id.txt"), BitConverter.ToString(id).Replace("-", "").ToLowerInvariant());
            return 0;
        }
        catch (Exception e)
        {
            Console.Error.WriteLine(e.Message);
            return 1;
        }
    }

    static void OpenSsl(string arguments, string password)
    {
        var info = new ProcessStartInfo("openssl", arguments) { UseShellExecute = false, RedirectStandardError = true };
        info.EnvironmentVariables["PFX_PASSWORD"] = password;
        using (Process process = Process.Start(info))
        {
            string error = process.StandardError.ReadToEnd();
            process.WaitForExit();
            if (process.ExitCode != 0) throw new Exception("openssl " + arguments.Split(' ')[0] + ": " + error);
        }
    }
}
