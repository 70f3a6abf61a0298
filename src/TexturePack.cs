/*
 * Value type describing one discovered pack: its display name, its folder or zip path, whether it
 * is zipped, and the integer version used by the unpack cache check.
 */
using BepInEx.Configuration;
using System;
using System.IO;
using System.IO.Compression;
using UnityEngine;



namespace texturepack_loader
{
    internal struct TexturePack
    {
        public TexturePack(string name, string path, bool zipped, int version)
        {
            this.Name = name;
            this.Path = path;
            this.Zipped = zipped;
            this.Version = version;
        }
        public string Name { get; set; }
        public string Path { get; set; }
        public bool Zipped { get; set; }
        public int Version { get; set; }
    }


}
