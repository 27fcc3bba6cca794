/*
 * Process-wide holder of the current file processor list, replaced wholesale by Reload and read or
 * adjusted per item. Every access goes through one lock, so a reload never interleaves with a read
 * or an update.
 */
using ArasES_Helpers;
using ArasES_Models;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;

namespace CyveRel
{
    public sealed class FileProcessorsStorage
    {
        private static readonly Lazy<FileProcessorsStorage> lazy = new Lazy<FileProcessorsStorage>(() => new FileProcessorsStorage());
        private ConcurrentStack<FileProcessor> fileProcessors;
        private object thisLock = new object();

        private FileProcessorsStorage()
        {
            fileProcessors = new ConcurrentStack<FileProcessor>();
        }

        public static FileProcessorsStorage Instance
        {
            get { return lazy.Value; }
        }

        public List<FileProcessor> FileProcessors
        {
            get
            {
                lock (thisLock)
                {
                    // Returns a new list on each call, so callers can sort or filter it without
                    // touching the stored collection.
                    return fileProcessors.ToList();
                }
            }
        }

        public void Reload(List<FileProcessor> newFileProcessors)
        {
            if (newFileProcessors == null)
            {
                return;
            }
            lock (thisLock)
            {
                // A null argument is ignored above and keeps the previous list; an empty list
                // clears it.
                fileProcessors = new ConcurrentStack<FileProcessor>(newFileProcessors);
            }
        }

        /// <summary>
        /// A value of -1 for either power leaves that value unchanged; an empty id or an unknown id
        /// does nothing.
        /// </summary>
        public void SetInstancePower(string fileProcessorId, int currentAgentInstancePower=-1, int currentFPInstancePower=-1)
        {
            if (string.IsNullOrEmpty(fileProcessorId))
            {
                return;
            }
            lock (thisLock)
            {
                // Ids are matched by exact ordinal comparison, and only the first match is
                // updated.
                FileProcessor fileProcessor = fileProcessors.FirstOrDefault(x => string.Equals(x.Id, fileProcessorId));
                if(fileProcessor != null)
                {
                    if (currentFPInstancePower != -1)
                    {
                        fileProcessor.CurrentFPInstancePower = currentFPInstancePower;
                    }
                    if (currentAgentInstancePower != -1)
                    {
                        fileProcessor.CurrentAgentInstancePower = currentAgentInstancePower;
                    }
                }
            }
        }
    }
}
