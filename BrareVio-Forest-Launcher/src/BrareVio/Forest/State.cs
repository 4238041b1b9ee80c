/*
 * Public fields with defaults: version 1, enabled, and empty lists of owned files (path plus hash)
 * and bundled paths.
 */
using System;
using System.Collections.Generic;

namespace BrareVio.Forest
{
    public class OwnedFile
    {
        public string Path;
        public string Hash;
    }

    public class State
    {
        public int Version = 1;
        public bool Enabled = true;
        public List<OwnedFile> Files = new List<OwnedFile>();
        public List<string> BundledPaths = new List<string>();
    }

}
