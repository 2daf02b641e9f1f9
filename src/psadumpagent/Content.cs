using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using psadumpschema;
using psadumpschema.Types;

namespace psadumpagent
{
    /// <summary>
    /// An object of the dump that owns content files.
    /// </summary>
    public interface IContentOwner
    {
        List<Cid> Content { get; }
    }

    /// <summary>
    /// An object whose extension data is asked for by its uuid and attached to it.
    /// </summary>
    public interface IPmmExtensionPackageOwner
    {
        string ExtensionFilterUuid { get; }
        EmbeddedXml<string> ExtensionPackage { set; }
    }

    public abstract class PsaDumpagent
    {
        protected PsaDumpagent(DumpEnv dumpEnv, FileNameStructureCreator fsCreator)
        {
            DumpEnv = dumpEnv;
            FsCreator = fsCreator;
        }

        public DumpEnv DumpEnv { get; private set; }
        public FileNameStructureCreator FsCreator { get; private set; }

        public abstract string getDumpVersion();
        public abstract void dump();
    }

    /// <summary>
    /// Names the files of the dump directory.
    /// </summary>
    public class FileNameStructureCreator
    {
        private int m_count;

        public FileNameStructureCreator(string dumpDir)
        {
            DumpDir = dumpDir;
        }

        public string DumpDir { get; private set; }

        public string getContentFileName(object owner, string filePrefix)
        {
            return string.Format("{0}_{1}_{2}.zip", owner.GetType().Name.ToLowerInvariant(), filePrefix, ++m_count);
        }
    }

    /// <summary>
    /// Zips files and directories into the dump directory and adds their Cid to the owner's content.
    /// </summary>
    public class ContentBuilder
    {
        protected DumpEnv m_dumpEnv;
        private readonly FileNameStructureCreator m_fsCreator;

        public ContentBuilder(PsaDumpagent dumpAgent)
        {
            m_dumpEnv = dumpAgent.DumpEnv;
            m_fsCreator = dumpAgent.FsCreator;
        }

        public void AddFileToContent(IContentOwner Object, CidType cidType, string file, object Owner, string filePrefix)
        {
            string name = m_fsCreator.getContentFileName(Owner, filePrefix);
            using (ZipArchive zip = new ZipArchive(File.Create(Path.Combine(m_fsCreator.DumpDir, name)), ZipArchiveMode.Create))
            {
                zip.CreateEntryFromFile(file, filePrefix);
            }
            Object.Content.Add(new Cid { type = cidType, file = name });
        }

        /// <summary>
        /// Includes and excludes are paths relative to the directory; null includes all.
        /// </summary>
        public void AddDirectoryToContent(IContentOwner Object, CidType cidType, string directory, object Owner, string filePrefix, string[] includes, string[] excludes)
        {
            string name = m_fsCreator.getContentFileName(Owner, filePrefix);
            using (ZipArchive zip = new ZipArchive(File.Create(Path.Combine(m_fsCreator.DumpDir, name)), ZipArchiveMode.Create))
            {
                foreach (string file in Directory.EnumerateFiles(directory, "*", SearchOption.AllDirectories))
                {
                    string relative = Path.GetRelativePath(directory, file);
                    if ((includes == null || isUnder(relative, includes)) && !isUnder(relative, excludes))
                        zip.CreateEntryFromFile(file, relative);
                }
            }
            Object.Content.Add(new Cid { type = cidType, file = name });
        }

        /// <summary>
        /// Registers the directory for transfer by the caller instead of packing it.
        /// </summary>
        public void AddDirectoryToContentRemote(IContentOwner Object, CidType cidType, string directory, string[] includes, string[] excludes)
        {
            Object.Content.Add(new Cid { type = cidType, source = directory });
        }

        public Cid GetCidByType(IContentOwner Object, CidType cidType)
        {
            return Object.Content.Find(cid => cid.type == cidType);
        }

        private static bool isUnder(string relative, string[] names)
        {
            return names != null && names.Any(name => relative == name || relative.StartsWith(name + Path.DirectorySeparatorChar));
        }
    }
}
