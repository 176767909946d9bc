using System.Runtime.Serialization;

namespace NordeVan
{
    /// <summary>
    /// manifest.json of the update server. Paths use '/', and each file is served at
    /// &lt;url&gt;/&lt;path&gt;. Launcher and Site may be absent.
    /// </summary>
    [DataContract]
    internal class Manifest
    {
        [DataMember(Name = "exe")] public string Exe;
        [DataMember(Name = "site")] public string Site;
        [DataMember(Name = "news")] public string News;
        [DataMember(Name = "newsEn")] public string NewsEn;
        [DataMember(Name = "launcher")] public Entry Launcher;
        [DataMember(Name = "files")] public Entry[] Files;

        [DataContract]
        internal class Entry
        {
            [DataMember(Name = "path")] public string Path;
            [DataMember(Name = "size")] public long Size;
            [DataMember(Name = "md5")] public string Md5;
        }
    }
}
