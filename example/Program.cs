// Runs every public call of SumoOpc against the simulated controller of stubs/Opc.Ua, since no real controller can be had here.
using System;
using System.IO;
using System.Linq;
using Opc.Ua;
using SumoOpc;

// The controller registers itself under this URL, and the session finds it by that exact string,
// so it must exist before connecting.
const string url = "opc.tcp://localhost:4840";
var controller = new SimulatedController(url);
// Each dotted path becomes a namespace 2 variable, and the Object nodes Cell and Cell.Robot are
// created along the way.
controller.AddVariable("Cell.Robot.Speed", DataTypeIds.Double, ValueRanks.Scalar, 1.5);
controller.AddVariable("Cell.Robot.Cycles", DataTypeIds.Int32, ValueRanks.Scalar, 120);
controller.AddVariable("Cell.Robot.Enabled", DataTypeIds.Boolean, ValueRanks.Scalar, false);
controller.AddVariable("Cell.Robot.Program", DataTypeIds.String, ValueRanks.Scalar, "pick");
controller.AddVariable("Cell.Robot.Joints", DataTypeIds.Double, ValueRanks.OneDimension, new[] { 0.0, 90.0, 45.0 });

void Check(IError err)
{
    if (err != null)
        Console.WriteLine("error: " + err.Error());
}

var (error, winst) = OpcUaWrapper.ConnectVerbose(Path.Combine(AppContext.BaseDirectory, "SumoOpc.Config.xml"), url,
    message => Console.WriteLine("client: " + message));
Check(error);
// The error has already been printed through Check; exit code 1 marks the failed connect.
if (winst == null)
    return 1;

var (browseError, browseInfo) = winst.Browse(null);
Check(browseError);
for (int i = 0; i < browseInfo.Identifiers.Length; i++)
    Console.WriteLine($"browsed {browseInfo.Identifiers[i]}: {browseInfo.DataTypes[i]}{(browseInfo.ArrayFlags[i] ? "[]" : "")}");
browseInfo.Unbrowsable.ForEach(node => Console.WriteLine("unbrowsable " + node));

// Object nodes such as Cell come back with DataType.Invalid and are dropped, since the simulator
// answers their reads with BadAttributeIdInvalid.
var ids = browseInfo.Identifiers.Where((id, i) => browseInfo.DataTypes[i] != DataType.Invalid).ToArray();
var info = new OpcInfo { Identifiers = ids, Values = new object[ids.Length], StatusCodes = new uint[ids.Length] };
void ReadAll()
{
    Check(winst.Read(info));
    for (int i = 0; i < ids.Length; i++)
    {
        // Joints reads as a double[], which is joined here as 0, 90, 45.
        var value = info.Values[i] is double[] array ? string.Join(", ", array) : info.Values[i];
        Console.WriteLine($"read {ids[i]} = {value} ({info.StatusCodes[i]:X8} {OpcUaWrapper.StatusText(info.StatusCodes[i])})");
    }
}
ReadAll();

// Take(4) relies on the browse order following insertion order, giving Speed, Cycles, Enabled and
// Program; each string is converted to that variable's browsed type, so "2.75" becomes a double.
var write = new OpcInfo { Identifiers = ids.Take(4).ToArray(), Values = new object[] { "2.75", "121", "true", "place" }, StatusCodes = new uint[4] };
Check(winst.WriteString(write));
for (int i = 0; i < write.Identifiers.Length; i++)
    Console.WriteLine($"wrote {write.Identifiers[i]} = {write.Values[i]} ({OpcUaWrapper.StatusText(write.StatusCodes[i])})");
ReadAll();

Check(winst.Close());
Console.WriteLine("closed");
return 0;
