// Replacement for the FenbeRex agent's FenbeRex.SAInfrastructure.SystemCallFactory assembly: file
// system calls over System.IO.
using System.IO;

namespace FenbeRex.SAInfrastructure.SystemCallFactory
{
    public interface ISystemCall
    {
        bool DirectoryExists(string a_Path);
        void CreateDirectory(string a_Path);
        bool FileExists(string a_Path);
        void FileDelete(string a_Path);
    }

    public class SystemCallFactory
    {
        public ISystemCall CreateInstance()
        {
            return new SystemCall();
        }
    }

    public class SystemCall : ISystemCall
    {
        public bool DirectoryExists(string a_Path) { return Directory.Exists(a_Path); }
        public void CreateDirectory(string a_Path) { Directory.CreateDirectory(a_Path); }
        public bool FileExists(string a_Path) { return File.Exists(a_Path); }
        public void FileDelete(string a_Path) { File.Delete(a_Path); }
    }
}
