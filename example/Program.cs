// The start: plays the host program's part for the RalmeDor plug-in, with the PLC stand-in.
// dotnet run --project example -- [Name=Value ...] ID:QUALITY:COLOUR[:SIGN] ...
using System;
using System.ComponentModel.Composition.Hosting;
using System.Diagnostics;
using System.Linq;
using System.Threading;
using EasyAoi.Halcon;
using EasyAoi.Halcon.Framework;
using EasyAoi.Halcon.Framework.Comm;
using Stubs;

Config config = Config.Instance;
foreach (string[] setting in args.Where(arg => arg.Contains('=')).Select(arg => arg.Split('=', 2)))
{
    var property = typeof(Config).GetProperty(setting[0]);
    property.SetValue(config, Convert.ChangeType(setting[1], property.PropertyType));
}
// Any value other than "Front" selects the back station's remote address and port.
bool front = config.FrontBackSystem == "Front";
using var plc = new Plc(front ? config.FrontRemoteIpAddr : config.BackRemoteIpAddr, front ? config.FrontRemotePort : config.BackRemotePort);

// As a host loads its plug-ins: through MEF, from the program's own folder.
var container = new CompositionContainer(new DirectoryCatalog(AppContext.BaseDirectory));
IComm comm = container.GetExportedValue<IComm>();
Console.WriteLine("DisplayName: " + comm.DisplayName);
comm.Init();
Console.WriteLine("OpenComm: " + comm.OpenComm());

foreach (string[] wafer in args.Where(arg => !arg.Contains('=')).Select(arg => arg.Split(':')))
{
    int id = int.Parse(wafer[0]);
    // Each wafer argument sets its own result: "300:1:2:5" gives quality 1, colour 2 and sign 5,
    // and a missing fourth part gives sign 0.
    CoreManager.Instance.Inspect = snapped => new Cell
    {
        CellId = snapped,
        Quality = int.Parse(wafer[1]),
        ColorClass = Enum.Parse<ColorClass>(wafer[2]),
        SignId = wafer.Length > 3 ? int.Parse(wafer[3]) : 0,
    };
    // The finish word is cleared first and the trigger word 2010 is written last, after the id in
    // 2011. The loop below then polls the finish word every 10 ms for at most 3 seconds.
    plc.Set(2005, 0);
    plc.Set(2011, id);
    plc.Set(2010, 1);
    var clock = Stopwatch.StartNew();
    while (plc.Get(2005) != 1 && clock.ElapsedMilliseconds < 3000) Thread.Sleep(10);
    // Words 2002 to 2004 are read only when the finish word has reached 1.
    Console.WriteLine(plc.Get(2005) == 1
        ? $"wafer {id}: result {plc.Get(2002)}, colour {plc.Get(2003)}, wafer id {plc.Get(2004)}, finish {plc.Get(2005)}"
        : $"wafer {id}: not handled");
}

Console.WriteLine("heartbeat: " + plc.Get(2000));
Console.WriteLine("CloseComm: " + comm.CloseComm());
