/*
 * Picks the stored file processor with the lowest Rate and records the hand-out by raising its
 * CurrentAgentInstancePower by one in the shared storage, all under this class's own lock.
 */
using System;
using System.Linq;
using ArasES_Helpers;
using ArasES_Models;
using ArasES_TaskManager;

namespace CyveRel
{
    public class FileProcessorsBalancer
    {
        private static readonly Lazy<FileProcessorsBalancer> lazy = new Lazy<FileProcessorsBalancer>(() => new FileProcessorsBalancer());
        private object thisLock = new object();

        public static FileProcessorsBalancer Instance
        {
            get { return lazy.Value; }
        }

        public FileProcessor GetFileProcessor(string vaultId)
        {
            lock (thisLock)
            {
                // Reads a snapshot from storage; when the storage is empty the result is null and
                // nothing is updated.
                FileProcessor fileProcessor = FileProcessorsStorage.Instance.FileProcessors.OrderBy(x => x.Rate).FirstOrDefault();
                if(fileProcessor != null)
                {
                    FileProcessorsStorage.Instance.SetInstancePower(fileProcessor.Id, fileProcessor.CurrentAgentInstancePower + 1);
                }
                return fileProcessor;
            }

        }
    }
}
