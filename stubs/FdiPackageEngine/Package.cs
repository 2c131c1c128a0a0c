// Stand-in for the FDI package reader of an FDI host (it reads .fdix device packages: catalog, EDD, UIPs):
// reads the plain XML packages (<folder>/Package.xml) of a repository folder.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Text;
using System.Xml.Linq;
using uFDI.Infrastructure.DeviceAccess;

namespace FdiPackageEngine
{
    public enum NodeKind { Menu, Variable, Method, Plugin }

    /// <summary>A node of the device model: a menu, a variable with its HART commands, a method with its steps, or a UIP named in a menu.</summary>
    public class Node
    {
        public string Name, Path, Label, Unit, Initial;
        public NodeKind Kind;
        public DataType Type;
        public int Read = -1, Write = -1, Offset, Size;
        public float Min = float.MinValue, Max = float.MaxValue;
        public Dictionary<uint, string> Enum;
        public List<string> Items = new List<string>();
        public XElement Element;

        public bool Writable => this.Write >= 0;

        /// <summary>The value of this variable in the data of its HART read command.</summary>
        public object Decode(byte[] data)
        {
            byte[] bytes = data.Skip(this.Offset).Take(this.Size).ToArray();
            if (bytes.Length < this.Size) throw new FormatException(this.Label + ": short HART response");
            if (this.Type == DataType.Float) return BitConverter.ToSingle(bytes.Reverse().ToArray(), 0);
            if (this.Type == DataType.String) return Encoding.ASCII.GetString(bytes).TrimEnd(' ', '\0');
            return bytes.Aggregate(0u, (v, b) => (v << 8) | b);
        }

        /// <summary>The data of this variable's HART write command.</summary>
        public byte[] Encode(object value)
        {
            if (this.Type == DataType.Float) return BitConverter.GetBytes((float)value).Reverse().ToArray();
            if (this.Type == DataType.String) return Encoding.ASCII.GetBytes(((string)value).PadRight(this.Size).Substring(0, this.Size));
            return Enumerable.Range(0, this.Size).Select(i => (byte)((uint)value >> (8 * (this.Size - 1 - i)))).ToArray();
        }

        /// <summary>A value converted to this variable's type and checked against its range and enumeration.</summary>
        public object Convert(object value)
        {
            if (this.Type == DataType.Float)
            {
                float f = System.Convert.ToSingle(value, CultureInfo.InvariantCulture);
                return f >= this.Min && f <= this.Max ? (object)f : throw new ArgumentOutOfRangeException(this.Name, f, $"{this.Label} must be within {this.Min}..{this.Max}");
            }

            if (this.Type == DataType.String) return System.Convert.ToString(value, CultureInfo.InvariantCulture);
            uint key = this.Enum != null && value is string text && this.Enum.ContainsValue(text) ? this.Enum.First(e => e.Value == text).Key
                : System.Convert.ToUInt32(value, CultureInfo.InvariantCulture);
            return this.Enum == null || this.Enum.ContainsKey(key) ? (object)key : throw new ArgumentOutOfRangeException(this.Name, key, this.Label + ": no such value");
        }

        /// <summary>A value as text: the label of an enumerated value, invariant numbers.</summary>
        public string Text(object value)
        {
            return this.Enum != null && value is uint key && this.Enum.ContainsKey(key) ? this.Enum[key] : System.Convert.ToString(value, CultureInfo.InvariantCulture);
        }
    }

    /// <summary>A set of parameter values the package offers.</summary>
    public class PackageTemplate
    {
        public string Name, Description;
        public Dictionary<string, string> Values = new Dictionary<string, string>();
    }

    /// <summary>A UIP a package names: its style, the folder of its files, its entry file (start element) and the CPU it names (null: MSIL).</summary>
    public class PackageUip
    {
        public string Style, Folder, StartElement, Cpu;
    }

    /// <summary>A device package: catalog data, entry points, variants, UIPs, templates and the device model's nodes by path.</summary>
    public class Package
    {
        private static readonly Dictionary<string, Guid> _CustomUips = new Dictionary<string, Guid>();

        public string Id, DeviceTypeId, Manufacturer, Model, Version, Folder;
        public List<KeyValuePair<string, string>> EntryPoints = new List<KeyValuePair<string, string>>();
        public List<string> Variants = new List<string>();
        public List<PackageTemplate> Templates = new List<PackageTemplate>();
        public Dictionary<Guid, PackageUip> Uips = new Dictionary<Guid, PackageUip>();
        public Dictionary<string, Node> Nodes = new Dictionary<string, Node>();

        /// <summary>The packages of a repository folder, or the package of a package folder.</summary>
        public static List<Package> ReadRepository(string repositoryPath)
        {
            return Directory.GetDirectories(repositoryPath).Prepend(repositoryPath).Where(d => File.Exists(System.IO.Path.Combine(d, "Package.xml"))).Select(Load).ToList();
        }

        /// <summary>The package of a repository with this id; null when there is none.</summary>
        public static Package Find(string repositoryPath, string packageId)
        {
            return ReadRepository(repositoryPath).FirstOrDefault(p => p.Id == packageId);
        }

        /// <summary>Reads the package of a folder.</summary>
        public static Package Load(string folder)
        {
            XElement root = XDocument.Load(System.IO.Path.Combine(folder, "Package.xml")).Root;
            Func<XElement, string, string> at = (e, name) => (string)e.Attribute(name);
            var package = new Package
            {
                Id = at(root, "id"), DeviceTypeId = at(root, "deviceTypeId"), Manufacturer = at(root, "manufacturer"),
                Model = at(root, "model"), Version = at(root, "version"), Folder = folder
            };
            foreach (XElement e in root.Elements())
            {
                string name = at(e, "name");
                switch (e.Name.LocalName)
                {
                    case "EntryPoint": package.EntryPoints.Add(new KeyValuePair<string, string>(at(e, "path"), at(e, "label"))); break;
                    case "Variant": package.Variants.Add(name); break;
                    case "Uip": package.Uips[Guid.Parse(at(e, "uuid"))] = new PackageUip { Style = at(e, "style"), Folder = at(e, "folder"), StartElement = at(e, "startElement"), Cpu = at(e, "cpu") }; break;
                    case "Template":
                        package.Templates.Add(new PackageTemplate
                        {
                            Name = name, Description = at(e, "description"),
                            Values = e.Elements("Value").ToDictionary(v => at(v, "var"), v => at(v, "value"))
                        });
                        break;
                    default:
                        var node = new Node { Name = name, Label = at(e, "label"), Unit = at(e, "unit") ?? string.Empty, Initial = at(e, "initial"), Element = e };
                        node.Kind = (NodeKind)Enum.Parse(typeof(NodeKind), e.Name.LocalName);
                        node.Path = (node.Kind == NodeKind.Method ? "/ActionSet/" : "/") + name;
                        if (node.Kind == NodeKind.Menu) node.Items = e.Value.Split((char[])null, StringSplitOptions.RemoveEmptyEntries).ToList();
                        if (node.Kind == NodeKind.Variable)
                        {
                            node.Type = (DataType)Enum.Parse(typeof(DataType), at(e, "type"));
                            node.Read = (int?)e.Attribute("read") ?? -1;
                            node.Write = (int?)e.Attribute("write") ?? -1;
                            node.Offset = (int?)e.Attribute("offset") ?? 0;
                            node.Size = (int?)e.Attribute("size") ?? (node.Type == DataType.Float ? 4 : 1);
                            node.Min = (float?)e.Attribute("min") ?? float.MinValue;
                            node.Max = (float?)e.Attribute("max") ?? float.MaxValue;
                            node.Enum = at(e, "enum")?.Split(';').Select(s => s.Split(':')).ToDictionary(s => uint.Parse(s[0]), s => s[1]);
                        }

                        package.Nodes[node.Path] = node;
                        break;
                }
            }

            return package;
        }

        /// <summary>Registers a custom UIP package file (an .fdix); the id it gets serves GetUip.</summary>
        public static Guid IntroduceCustomUip(string uipPackageFile)
        {
            if (!File.Exists(uipPackageFile)) throw new FileNotFoundException("No UIP package file", uipPackageFile);
            lock (_CustomUips)
            {
                string path = System.IO.Path.GetFullPath(uipPackageFile);
                if (!_CustomUips.ContainsKey(path)) _CustomUips[path] = Guid.NewGuid();
                return _CustomUips[path];
            }
        }

        /// <summary>A UIP of a package (its folder zipped) or a custom UIP package: its description and bytes; null when unknown.</summary>
        public static KeyValuePair<PackageUip, byte[]>? GetUip(Package package, Guid uuid)
        {
            lock (_CustomUips)
            {
                string custom = _CustomUips.FirstOrDefault(c => c.Value == uuid).Key;
                if (custom != null) return new KeyValuePair<PackageUip, byte[]>(new PackageUip { Style = "Custom" }, File.ReadAllBytes(custom));
            }

            if (package == null || !package.Uips.TryGetValue(uuid, out var uip)) return null;
            string folder = System.IO.Path.Combine(package.Folder, uip.Folder);
            using (var stream = new MemoryStream())
            {
                using (var zip = new ZipArchive(stream, ZipArchiveMode.Create, true))
                {
                    foreach (string file in Directory.GetFiles(folder, "*", SearchOption.AllDirectories))
                    {
                        byte[] bytes = File.ReadAllBytes(file);
                        using (Stream entry = zip.CreateEntry(file.Substring(folder.Length + 1)).Open()) entry.Write(bytes, 0, bytes.Length);
                    }
                }

                return new KeyValuePair<PackageUip, byte[]>(uip, stream.ToArray());
            }
        }
    }
}
