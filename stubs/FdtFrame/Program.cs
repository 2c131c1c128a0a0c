// The FDT frame stand-in's example: drives the AIR-20H DTM (DeviceDtmBo) as a frame does, against uFdiDtm.Server
// (started beforehand) and the HART device stand-in, and prints what came back. With a function and the UI assembly as
// arguments (where WPF is present), it opens that function's UI once the DTM communicates.
namespace FdtFrame
{
    using System;
    using System.Linq;
    using AIR20H.Bo.DTMBO;
    using Microsoft.Win32;
    using uDTM.DataTypes;
    using uDTMBase.Common;

    public static class Program
    {
        public static int Main(string[] args)
        {
            Regasm.Register(typeof(DeviceDtmBo));
            using (var categories = Registry.ClassesRoot.OpenSubKey(Regasm.ClsidKey(typeof(DeviceDtmBo)) + "\\Implemented Categories"))
            {
                Console.WriteLine("Registered categories: " + string.Join(", ", categories.GetSubKeyNames().Select(x => x + " " + categories.OpenSubKey(x).GetValue(string.Empty))));
            }

            var container = new FrameContainer();
            var device = HartDevice.Device.CreateAir20H();
            var dtm = new DeviceDtmBo();
            dtm.Environment("AIR20H_1", container);
            bool initialized = dtm.InitNew(Protocols.HART);
            dtm.Config(new UserInfo { FDTUserInformation = new FDTUserInformation { UserName = "frame", UserLevel = UserLevel.planningEngineer } });
            dtm.SetLanguage(1049);
            Console.WriteLine("InitNew: {0}; {1}", initialized, dtm.GetInformation());
            PrintFunctions("Functions", dtm);
            Console.WriteLine("Package instance: " + dtm.GetPackageInstanceInfo());

            Console.WriteLine("SetCommunication: {0}; device commands so far: {1}", dtm.SetCommunication(new HartChannel("HART_CHANNEL_1", 0, device), 0), string.Join(" ", device.Received));
            if (args.Length == 2)
            {
                FunctionWindow.Show(dtm, args[0], args[1]);
            }

            var stream = new ComStream();
            dtm.Save(stream, true);
            var bag = new PropertyBag();
            dtm.Save(bag, true, true);
            Console.WriteLine("Saved: {0} bytes to the stream, {1} to the property bag; parameter changes: {2}", stream.Length, bag.Properties.Count, container.ParameterChanges.Count);
            var export = new ComStream();
            Console.WriteLine("Export: " + dtm.Export(export));

            foreach (var load in new Action<DeviceDtmBo>[] { x => x.Load(stream.Rewind()), x => x.Load(bag, bag) })
            {
                using (var loaded = new DeviceDtmBo())
                {
                    loaded.Environment("AIR20H_2", container);
                    load(loaded);
                    Console.WriteLine("Loaded: " + loaded.GetInformation());
                    PrintFunctions("Loaded functions", loaded);
                    Console.WriteLine("Import: " + loaded.Import(export.Rewind()));
                }
            }

            Console.WriteLine("PrepareToReleaseCommunication: " + dtm.PrepareToReleaseCommunication());
            Console.WriteLine("ReleaseCommunication: " + dtm.ReleaseCommunication());
            dtm.Dispose();
            Regasm.Unregister(typeof(DeviceDtmBo));
            Console.WriteLine("Unregistered: " + (Registry.ClassesRoot.OpenSubKey(Regasm.ClsidKey(typeof(DeviceDtmBo))) == null));
            return initialized ? 0 : 1;
        }

        private static void PrintFunctions(string title, DeviceDtmBo dtm)
        {
            var functions = dtm.GetFunctions().Functions;
            Console.WriteLine("{0}: {1}", title, string.Join(", ", functions.FunctionList.Select(x => x.Label).Concat(functions.StandardFunctionList.Select(x => x.Name))));
        }
    }
}
