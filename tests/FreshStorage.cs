using System;
using System.IO;
using System.Linq;
using Xunit;

// The stand-ins and the library keep process-wide state (STORAGE_ROOT, the language, the queue).
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Tests
{
    /// <summary>Points STORAGE_ROOT at a fresh folder for each test and removes it afterwards.</summary>
    public abstract class FreshStorage : IDisposable
    {
        protected readonly string Root = Directory.CreateTempSubdirectory("papa-").FullName;

        protected FreshStorage()
        {
            Environment.SetEnvironmentVariable("STORAGE_ROOT", Root);
        }

        /// <summary>Makes (if needed) the folder at these parts under the root and gives its path.</summary>
        protected string Make(params string[] parts) => Directory.CreateDirectory(Path.Combine(parts.Prepend(Root).ToArray())).FullName;

        public virtual void Dispose() => Directory.Delete(Root, true);
    }
}
