/*
 * Keeps one login and password pair for the current user as protected JSON in a file under the
 * roaming application-data folder. SaveCreadentials serializes the pair, passes it through
 * ICredentialProtector and writes it with IFileManager. GetCredentials reverses those steps, and
 * ResetCredentials deletes the file. All three use the path from GetFilepath.
 */
using NORSAVAN.Common.IO.File;
using NORSAVAN.Model.Security;
using Newtonsoft.Json.Linq;
using System;

namespace NORSAVAN.Model.Managers
{
    public class AuthenticationManager
    {
        private readonly IFileManager<string> _fileManager;
        private readonly ICredentialProtector _protector;

        public AuthenticationManager(IFileManager<string> fileManager, ICredentialProtector protector)
        {
            _fileManager = fileManager;
            _protector = protector;
        }

        public void SaveCreadentials(string login, string password)
        {
            var json = new JObject();
            json["login"] = login;
            json["password"] = password;
            // Only the protected text reaches disk.
            var content = _protector.Protect(json.ToString());
            var filepath = GetFilepath();

            _fileManager.Save(content, filepath);
        }

        public (string login, string password) GetCredentials()
        {
            var filepath = GetFilepath();

            // With no saved file, both values are null.
            if (!_fileManager.Exists(filepath))
            {
                return (null, null);
            }

            try
            {
                var json = JObject.Parse(_protector.Unprotect(_fileManager.Read(filepath)));
                var login = json.Value<string>("login");
                var password = json.Value<string>("password");
                return (login, password);
            }
            catch
            {
                return (null, null);
            }
        }

        public void ResetCredentials()
        {
            var filepath = GetFilepath();
            _fileManager.Delete(filepath);
        }

        /// <summary>
        /// A fixed subfolder and file name under ApplicationData, shared by save, read and delete.
        /// </summary>
        private string GetFilepath()
        {
            var appPath = Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData);
            var beardugin = System.IO.Path.Combine(appPath, "GarvoLio");
            return System.IO.Path.Combine(beardugin, "creadentials");
        }
    }
}
