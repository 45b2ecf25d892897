using System;
using System.IO;
using EFTServer.Terminal;

namespace EFTServer
{
    /// <summary>
    /// A named flag kept as a file, so that the receipt number of an interrupted transaction
    /// survives a restart.
    /// </summary>
    public class Semaphore : ISemaphore
    {
        private readonly string _file;

        public Semaphore(string name)
        {
            var folder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "LORROLIO", "EFTServer");
            Directory.CreateDirectory(folder);
            _file = Path.Combine(folder, name + ".semaphore");
        }

        public void Create(string data) => File.WriteAllText(_file, data ?? "");

        public void Delete() => File.Delete(_file);

        public bool IsSet() => File.Exists(_file);

        public string GetValue() => IsSet() ? File.ReadAllText(_file) : null;
    }
}
