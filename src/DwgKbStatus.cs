/*
 * Plain holder for the fields of one server status result.
 */
using System;

namespace TorleNix
{
    internal sealed class DwgKbStatus
    {
        public bool Reachable;
        public string Version;
        public long Triples;
        public bool RdfLoaded;
        public string Error;
    }
}
