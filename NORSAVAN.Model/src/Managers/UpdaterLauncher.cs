/*
 * Starts an external updater program for one application code after the caller confirms.
 * HandleUpdate returns false for any other code so the caller can handle it elsewhere. For the
 * matching code it returns true whether or not the user confirmed. The installation folder comes
 * from a 64-bit registry installer key, and the updater is expected at
 * Updater\NORSAVAN.Updater.exe under it. The folder lookup, file check and process start are
 * delegates, so they can be replaced.
 */
using System;
using System.Diagnostics;
using System.IO;
using Microsoft.Win32;

namespace NORSAVAN.Model.Managers
{
    public sealed class UpdaterLauncher
    {
        public const string ApplicationCode="3578";
        private readonly Func<string> installationFolder;
        private readonly Func<string,bool> fileExists;
        private readonly Action<ProcessStartInfo> start;

        public UpdaterLauncher():this(ReadInstallationFolder,System.IO.File.Exists,info=>{Process.Start(info);})
        {
        }

        public UpdaterLauncher(Func<string> installationFolder,Func<string,bool> fileExists,Action<ProcessStartInfo> start)
        {
            this.installationFolder=installationFolder;
            this.fileExists=fileExists;
            this.start=start;
        }

        public bool HandleUpdate(string applicationCode,Func<bool> confirm)
        {
            if(applicationCode!=ApplicationCode)return false;
            // A declined confirmation still counts as handled, and nothing is started.
            if(!confirm())return true;
            var folder=installationFolder();
            // A blank or relative folder is rejected before any path is built.
            if(string.IsNullOrWhiteSpace(folder)||!Path.IsPathRooted(folder))
                throw new InvalidOperationException("Актуализатор BD Deviation не установлен. Установите приложение из нового MSI.");
            var updater=Path.Combine(Path.GetFullPath(folder),"Updater","NORSAVAN.Updater.exe");
            // The exception carries the full path that was checked.
            if(!fileExists(updater))
                throw new FileNotFoundException("Актуализатор BD Deviation не найден. Восстановите установку через MSI.",updater);
            // The working directory is the updater's own folder, the process is started through
            // the shell, and "--from-cad" is passed as its argument.
            start(new ProcessStartInfo(updater){Arguments="--from-cad",WorkingDirectory=Path.GetDirectoryName(updater),UseShellExecute=true});
            return true;
        }

        private static string ReadInstallationFolder()
        {
            using(var machine=RegistryKey.OpenBaseKey(RegistryHive.LocalMachine,RegistryView.Registry64))
            using(var installer=machine.OpenSubKey(@"SOFTWARE\GarvoLio\BD Deviation\Installer"))
                return installer?.GetValue("InstallFolder") as string ?? string.Empty;
        }
    }
}
