// Stand-in for the EDD engine of an FDI host: runs the device model of a package instance (browse, menu layouts as UID, values
// through HART commands with a cache, offline dataset, nested edit contexts, methods step by step, templates,
// up/download, locks, edit mode, direct access). Every device value goes through the HartChannel its caller
// gives; the engine never answers a command itself.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Runtime.Serialization;
using System.Text.RegularExpressions;
using System.Xml.Linq;
using uFDI.Infrastructure;
using uFDI.Infrastructure.DeviceAccess;

namespace FdiPackageEngine
{
    /// <summary>Sends one HART command frame to the device and returns the response data; throws HartException on an error response code.</summary>
    public delegate byte[] HartChannel(byte command, byte[] data);

    /// <summary>Asks the user a method's builtin request (Acknowledge, Info, Input); returns the value answered.</summary>
    public delegate string BuiltinRequest(string kind, string message, Node variable, string value, List<string> options);

    /// <summary>The device answered a command with an error response code.</summary>
    [Serializable]
    public class HartException : Exception
    {
        public HartException(byte code) : base("HART response code " + code)
        {
            this.Code = code;
        }

        protected HartException(SerializationInfo info, StreamingContext context) : base(info, context) { }

        public byte Code { get; }
    }

    /// <summary>The device model of one package instance.</summary>
    public class DeviceModel
    {
        private class Context
        {
            public Context Parent;
            public Dictionary<string, object> Edits;
        }

        private readonly Dictionary<Guid, Context> _Contexts = new Dictionary<Guid, Context>();
        private readonly Dictionary<int, Tuple<byte[], DateTime>> _Cache = new Dictionary<int, Tuple<byte[], DateTime>>();
        private readonly HashSet<string> _Locks = new HashSet<string>();
        private readonly HashSet<string> _EditModes = new HashSet<string>();
        private readonly object _Sync = new object();
        private bool _DirectAccess;

        public DeviceModel(Package package, string variant)
        {
            this.Package = package;
            this.Variant = variant;
            _Contexts[EditContextReference.OnlineParameters.Id] = new Context();
            _Contexts[EditContextReference.OfflineParameters.Id] = new Context
            {
                Edits = this.Variables.ToDictionary(v => v.Path, v => v.Convert(v.Initial ?? (v.Type == DataType.String ? string.Empty : "0")))
            };
        }

        public Package Package { get; }

        public string Variant { get; }

        public IEnumerable<Node> Variables => this.Package.Nodes.Values.Where(n => n.Kind == NodeKind.Variable);

        /// <summary>The status a failure gives a value.</summary>
        public static StatusCode Status(Exception e)
        {
            if (e is HartException hart) return hart.Code == 3 || hart.Code == 4 ? StatusCode.BadOutOfRange : StatusCode.Bad;
            if (e is OperationCanceledException) return StatusCode.OperationCancelled;
            if (e is FdiInvalidNodeException) return StatusCode.BadInvalidNode;
            if (e is ArgumentException || e is FormatException || e is InvalidCastException || e is OverflowException) return StatusCode.BadOutOfRange;
            return e is FdiException ? StatusCode.Bad : StatusCode.BadCommunicationError;
        }

        /// <summary>The node at a path.</summary>
        public Node GetNode(string path, NodeKind? kind = null)
        {
            if (path == null || !this.Package.Nodes.TryGetValue(path, out Node node) || (kind != null && node.Kind != kind))
            {
                throw new FdiInvalidNodeException("No such node: " + path);
            }

            return node;
        }

        #region Browse, read, write

        /// <summary>The children of a menu; the entry points for the root (no path).</summary>
        public List<BrowseResult> Browse(string path)
        {
            if (string.IsNullOrEmpty(path) || path == "/")
            {
                return this.Package.EntryPoints.Select(e => Result(this.GetNode(e.Key), e.Value)).ToList();
            }

            return this.GetNode(path).Items.Select(name => this.Package.Nodes.Values.First(n => n.Name == name)).Select(n => Result(n, n.Label)).ToList();
        }

        /// <summary>Reads an attribute of a node; a value in an edit context, the offline dataset or the device (cached up to maxAge ms).</summary>
        public ReadResult Read(ReadSpecifier spec, EditContextReference editContext, uint maxAge, HartChannel io)
        {
            try
            {
                Node node = this.GetNode(spec?.Node?.NodePath);
                bool edited = false;
                object value = spec.Attribute == AttributeType.Label ? node.Label : spec.Attribute == AttributeType.Help ? node.Label
                    : spec.Attribute == AttributeType.Unit ? node.Unit : spec.Attribute == AttributeType.Access ? (node.Writable ? "ReadWrite" : "ReadOnly")
                    : spec.Attribute == AttributeType.DataType ? node.Type.ToString() : null;
                if (spec.Attribute == AttributeType.Value)
                {
                    value = node.Kind == NodeKind.Menu ? this.Layout(node, editContext, maxAge, io) : this.Value(this.GetNode(node.Path, NodeKind.Variable), this.Find(editContext), maxAge, io, out edited);
                }

                var dataValue = new DataValue { Value = value, DataType = spec.Attribute == AttributeType.Value && node.Kind != NodeKind.Menu ? node.Type : DataType.String, SourceTimestamp = DateTime.Now };
                return new ReadResult { Value = dataValue, StatusCode = edited ? StatusCode.GoodEdited : StatusCode.Good };
            }
            catch (Exception e)
            {
                return new ReadResult { StatusCode = Status(e), ErrorInfo = e.Message };
            }
        }

        /// <summary>Writes a variable: to the device for the online parameters, else into the edit context or the offline dataset.</summary>
        public WriteResult Write(WriteSpecifier spec, EditContextReference editContext, HartChannel io)
        {
            try
            {
                Node node = this.GetNode(spec?.Node?.NodePath, NodeKind.Variable);
                if (!node.Writable) throw new FdiException(node.Label + " is read only");
                object value = node.Convert(spec.Value?.Value);
                Context context = this.Find(editContext);
                if (context.Edits == null)
                {
                    this.WriteDevice(node, value, io);
                }
                else
                {
                    lock (_Sync) context.Edits[node.Path] = value;
                }

                return new WriteResult { StatusCode = StatusCode.Good };
            }
            catch (Exception e)
            {
                return new WriteResult { StatusCode = Status(e), ErrorInfo = e.Message };
            }
        }

        /// <summary>
        /// The UID layout of a menu (Client_UID_schema.xsd), with the package's styles: its variables as parameters with their
        /// values in the edit context (none where the device can't be read), its sub-menus as menu references, its methods as
        /// actions, its UIPs as plug-ins.
        /// </summary>
        public string Layout(Node menu, EditContextReference editContext, uint maxAge, HartChannel io)
        {
            Context context = this.Find(editContext);
            var items = menu.Items.Select(name => this.Package.Nodes.Values.First(n => n.Name == name)).Select(n => n.Kind == NodeKind.Variable
                ? new XElement("Parameter", new XAttribute("NodePath", n.Path), new XAttribute("ReadOnly", !n.Writable), new XElement("Label", n.Label),
                    this.LayoutValue(n, context, maxAge, io), n.Unit.Length > 0 ? new XElement("Unit", n.Unit) : null,
                    n.Enum == null ? null : new XElement("EnumerationItemList", n.Enum.Select(e => new XElement("EnumerationItem", new XElement("Value", e.Key), new XElement("Label", e.Value)))))
                : n.Kind == NodeKind.Plugin ? new XElement("Plugin", new XAttribute("NodePath", n.Path), new XAttribute("Id", (string)n.Element.Attribute("uip")), new XElement("Label", n.Label))
                : new XElement(n.Kind == NodeKind.Menu ? "Menu" : "Action", new XAttribute("NodePath", n.Path), Style(n), new XElement("Label", n.Label)));
            return new XElement("UidLayoutInformation", new XElement("Menu", new XAttribute("NodePath", menu.Path), Style(menu),
                new XElement("Label", menu.Label), new XElement("ItemList", items))).ToString();
        }

        /// <summary>Forgets the cached device values.</summary>
        public void Invalidate()
        {
            lock (_Sync) _Cache.Clear();
        }

        #endregion

        #region Edit contexts

        /// <summary>A new edit context under the online or offline parameters or under another edit context.</summary>
        public EditContextReference CreateContext(EditContextReference parent)
        {
            var context = new Context { Parent = this.Find(parent), Edits = new Dictionary<string, object>() };
            var reference = new EditContextReference(Guid.NewGuid());
            lock (_Sync) _Contexts[reference.Id] = context;
            return reference;
        }

        /// <summary>Closes an edit context, discarding its changes.</summary>
        public void CloseContext(EditContextReference editContext)
        {
            if (this.Find(editContext).Parent == null) throw new FdiException("The online and offline parameters can't be closed");
            lock (_Sync) _Contexts.Remove(editContext.Id);
        }

        /// <summary>Applies an edit context's changes to its parent (the device for the online parameters) or discards them; returns the failed ones.</summary>
        public List<Tuple<Node, Exception>> Commit(EditContextReference editContext, bool apply, HartChannel io)
        {
            Context context = this.Find(editContext);
            if (context.Parent == null) throw new FdiException("The online and offline parameters can't be committed");
            KeyValuePair<string, object>[] edits;
            lock (_Sync)
            {
                edits = context.Edits.ToArray();
                context.Edits.Clear();
            }

            var failed = new List<Tuple<Node, Exception>>();
            foreach (var edit in edits.Where(e => apply))
            {
                try
                {
                    if (context.Parent.Edits == null)
                    {
                        this.WriteDevice(this.GetNode(edit.Key), edit.Value, io);
                    }
                    else
                    {
                        lock (_Sync) context.Parent.Edits[edit.Key] = edit.Value;
                    }
                }
                catch (Exception e)
                {
                    failed.Add(Tuple.Create(this.GetNode(edit.Key), e));
                    lock (_Sync) context.Edits[edit.Key] = edit.Value;
                }
            }

            return failed;
        }

        #endregion

        #region Methods, templates, up/download

        /// <summary>Runs a method step by step; its builtin requests go to ask; returns the value of its Return step.</summary>
        public DataValue Invoke(string path, HartChannel io, BuiltinRequest ask)
        {
            var locals = new Dictionary<string, object>();
            var result = new DataValue();
            foreach (XElement step in this.GetNode(path, NodeKind.Method).Element.Elements())
            {
                Node variable = step.Attribute("var") == null ? null : this.GetNode("/" + (string)step.Attribute("var"), NodeKind.Variable);
                string message = Regex.Replace((string)step.Attribute("message") ?? string.Empty, @"\{(\w+)\}", m => this.GetNode("/" + m.Groups[1].Value).Text(locals["/" + m.Groups[1].Value]));
                switch (step.Name.LocalName)
                {
                    case "Read":
                        locals[variable.Path] = this.ReadDevice(variable, 0, io);
                        break;
                    case "Write":
                        this.WriteDevice(variable, locals[variable.Path], io);
                        break;
                    case "Input":
                        object current = locals.TryGetValue(variable.Path, out object local) ? local : this.ReadDevice(variable, 0, io);
                        locals[variable.Path] = variable.Convert(ask("Input", message, variable, variable.Text(current), variable.Enum?.Values.ToList()));
                        break;
                    case "Return":
                        object value = locals[variable.Path];
                        result = new DataValue { Value = variable.Enum != null ? variable.Text(value) : value, DataType = variable.Enum != null ? DataType.String : variable.Type, SourceTimestamp = DateTime.Now };
                        break;
                    default:
                        ask(step.Name.LocalName, message, null, null, null);
                        break;
                }
            }

            return result;
        }

        /// <summary>Sets the offline dataset to a template's values.</summary>
        public void ApplyTemplate(string name)
        {
            PackageTemplate template = this.Package.Templates.FirstOrDefault(t => t.Name == name) ?? throw new FdiException("No such template: " + name);
            foreach (var value in template.Values)
            {
                WriteResult result = this.Write(new WriteSpecifier(new NodeSpecifier("/" + value.Key, false), new DataValue { Value = value.Value }), EditContextReference.OfflineParameters, null);
                if (result.StatusCode != StatusCode.Good) throw new FdiException(result.ErrorInfo);
            }
        }

        /// <summary>Reads the device's writable variables into the offline dataset; returns the failed ones.</summary>
        public List<Tuple<Node, Exception>> Upload(HartChannel io)
        {
            return this.ForWritable(node =>
            {
                object value = this.ReadDevice(node, 0, io);
                lock (_Sync) _Contexts[EditContextReference.OfflineParameters.Id].Edits[node.Path] = value;
            });
        }

        /// <summary>Writes the offline dataset's writable variables to the device; returns the failed ones.</summary>
        public List<Tuple<Node, Exception>> Download(HartChannel io)
        {
            return this.ForWritable(node => this.WriteDevice(node, _Contexts[EditContextReference.OfflineParameters.Id].Edits[node.Path], io));
        }

        #endregion

        #region Locks, edit mode, direct access

        /// <summary>Locks a node (the device is "/") for the caller.</summary>
        public void Lock(string path)
        {
            if (path != "/") this.GetNode(path);
            lock (_Sync)
            {
                if (!_Locks.Add(path)) throw new FdiAlreadyLockedException(path + " is locked");
            }
        }

        /// <summary>Releases the lock of a node.</summary>
        public void Unlock(string path)
        {
            lock (_Sync)
            {
                if (!_Locks.Remove(path ?? string.Empty)) throw new FdiInvalidStateException(path + " is not locked");
            }
        }

        /// <summary>Puts a node into edit mode, or takes it out (exit or abort).</summary>
        public void EditMode(string path, bool enter)
        {
            this.GetNode(path);
            lock (_Sync)
            {
                if (enter ? !_EditModes.Add(path) : !_EditModes.Remove(path)) throw new FdiInvalidStateException(path + (enter ? " is in edit mode" : " is not in edit mode"));
            }
        }

        /// <summary>Starts direct access to the device; a lock is needed.</summary>
        public void InitDirectAccess()
        {
            lock (_Sync)
            {
                if (_Locks.Count == 0) throw new FdiLockRequiredException("Lock the device before direct access");
                if (_DirectAccess) throw new FdiInvalidStateException("Direct access is already initialized");
                _DirectAccess = true;
            }
        }

        /// <summary>Sends a command frame given as hex bytes (command, data...) and returns the response code and data as hex bytes.</summary>
        public string Transfer(string sendData, HartChannel io)
        {
            if (sendData == null) throw new ArgumentNullException(nameof(sendData));
            lock (_Sync)
            {
                if (!_DirectAccess) throw new FdiInvalidStateException("Direct access is not initialized");
            }

            byte[] frame = sendData.Split(new[] { ' ', '-' }, StringSplitOptions.RemoveEmptyEntries).Select(b => Convert.ToByte(b, 16)).ToArray();
            byte[] response;
            try
            {
                response = new byte[] { 0 }.Concat(io(frame[0], frame.Skip(1).ToArray())).ToArray();
            }
            catch (HartException e)
            {
                response = new[] { e.Code };
            }

            return BitConverter.ToString(response).Replace('-', ' ');
        }

        /// <summary>Ends direct access, forgetting the cached values on request.</summary>
        public void ExitDirectAccess(bool invalidateCache)
        {
            lock (_Sync)
            {
                if (!_DirectAccess) throw new FdiInvalidStateException("Direct access is not initialized");
                _DirectAccess = false;
            }

            if (invalidateCache) this.Invalidate();
        }

        /// <summary>The device type id the device tells in its HART command 0 answer (manufacturer and device type code).</summary>
        public string ReadDeviceTypeId(HartChannel io)
        {
            byte[] identity = io(0, new byte[0]);
            return identity[1].ToString("X2") + identity[2].ToString("X2");
        }

        #endregion

        #region Private

        private static BrowseResult Result(Node node, string label)
        {
            return new BrowseResult { Node = new NodeSpecifier(node.Path, true), Label = label, NodeClass = node.Kind.ToString(), HasChildren = node.Items.Count > 0 };
        }

        private static XAttribute Style(Node node)
        {
            return node.Element.Attribute("style") is XAttribute style ? new XAttribute("Style", style.Value) : null;
        }

        /// <summary>A variable's value in an edit context as a UID variant; null when it can't be read.</summary>
        private XElement LayoutValue(Node node, Context context, uint maxAge, HartChannel io)
        {
            try
            {
                object value = this.Value(node, context, maxAge, io, out bool edited);
                string variant = node.Type == DataType.Float ? "Float" : node.Type == DataType.String ? "String" : "UnsignedInteger";
                return new XElement("Value", new XElement(variant, System.Convert.ToString(value, CultureInfo.InvariantCulture)));
            }
            catch (Exception)
            {
                return null;
            }
        }

        private Context Find(EditContextReference editContext)
        {
            lock (_Sync)
            {
                return _Contexts.TryGetValue((editContext ?? EditContextReference.OnlineParameters).Id, out Context context) ? context : throw new FdiException("No such edit context");
            }
        }

        private object Value(Node node, Context context, uint maxAge, HartChannel io, out bool edited)
        {
            lock (_Sync)
            {
                for (edited = false; context.Edits != null; context = context.Parent)
                {
                    if (context.Edits.TryGetValue(node.Path, out object value))
                    {
                        edited = context.Parent != null;
                        return value;
                    }
                }
            }

            return this.ReadDevice(node, maxAge, io);
        }

        private object ReadDevice(Node node, uint maxAge, HartChannel io)
        {
            lock (_Sync)
            {
                if (maxAge > 0 && _Cache.TryGetValue(node.Read, out var cached) && (DateTime.Now - cached.Item2).TotalMilliseconds <= maxAge)
                {
                    return node.Decode(cached.Item1);
                }
            }

            byte[] data = io((byte)node.Read, new byte[0]);
            lock (_Sync) _Cache[node.Read] = Tuple.Create(data, DateTime.Now);
            return node.Decode(data);
        }

        private void WriteDevice(Node node, object value, HartChannel io)
        {
            io((byte)node.Write, node.Encode(value));
            lock (_Sync) _Cache.Remove(node.Read);
        }

        private List<Tuple<Node, Exception>> ForWritable(Action<Node> action)
        {
            var failed = new List<Tuple<Node, Exception>>();
            foreach (Node node in this.Variables.Where(v => v.Writable))
            {
                try
                {
                    action(node);
                }
                catch (Exception e)
                {
                    failed.Add(Tuple.Create(node, e));
                }
            }

            return failed;
        }

        #endregion
    }
}
