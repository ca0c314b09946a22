/*
 * Checks the SumoOpc wrapper against SimulatedControllers running in the test process.
 * ConnectToCell gives each test its own controller under its own URL, so no test's writes reach
 * another test's variables. Info sizes the Values and StatusCodes arrays to the identifiers,
 * because the wrapper fills them by index. Read and write tests browse first, then compare the
 * error texts, status codes and values the wrapper returns.
 */
using System;
using System.IO;
using System.Linq;
using Opc.Ua;
using SumoOpc;
using Xunit;

public class WrapperTests
{
    private static readonly string ConfigFile = Path.Combine(AppContext.BaseDirectory, "SumoOpc.Config.xml");

    private static WrapperInstance ConnectToCell(string name)
    {
        var url = "opc.tcp://localhost:4840/" + name;
        var controller = new SimulatedController(url);
        controller.AddVariable("Robot.Speed", DataTypeIds.Double, ValueRanks.Scalar, 1.5);
        controller.AddVariable("Robot.Count", DataTypeIds.Int32, ValueRanks.Scalar, 7);
        controller.AddVariable("Robot.Enabled", DataTypeIds.Boolean, ValueRanks.Scalar, false);
        controller.AddVariable("Robot.Arm.Joints", DataTypeIds.Float, ValueRanks.OneDimension, new float[] { 0.5f, 1f });
        controller.AddVariable("Cell", DataTypeIds.String, ValueRanks.Scalar, "A1");
        var (err, winst) = OpcUaWrapper.Connect(ConfigFile, url);
        Assert.Null(err);
        return winst;
    }

    private static OpcInfo Info(params string[] ids) =>
        new OpcInfo { Identifiers = ids, Values = new object[ids.Length], StatusCodes = new uint[ids.Length] };

    [Fact]
    public void Connect_ReportsConfigurationAndConnectionErrors()
    {
        Assert.NotNull(ConnectToCell("connect"));

        var (err, winst) = OpcUaWrapper.Connect("missing.xml", "opc.tcp://localhost:4840/connect");
        Assert.Equal("Application configuration error.", err.Error());
        Assert.Null(winst);

        (err, winst) = OpcUaWrapper.Connect(ConfigFile, "opc.tcp://localhost:4840/nobody");
        Assert.StartsWith("Connection error:\n", err.Error());
        Assert.Contains("BadServerNotConnected", err.Error());
        Assert.Null(winst);
    }

    [Fact]
    public void ConnectVerbose_HandsConfigurationErrorToCallback()
    {
        var messages = new System.Collections.Generic.List<string>();
        // XDocument.Load throws a FileNotFoundException naming the file, so the single callback
        // message must carry that name, while the returned error reads as a connection error.
        var (err, _) = OpcUaWrapper.ConnectVerbose("missing.xml", "opc.tcp://localhost:4840/verbose", messages.Add);
        Assert.StartsWith("Connection error:\n", err.Error());
        Assert.Contains("missing.xml", Assert.Single(messages));
    }

    [Fact]
    public async System.Threading.Tasks.Task SimpleMessageDlg_AskPromptsOnConsole()
    {
        var output = new StringWriter();
        var previous = Console.Out;
        // The prompt is captured here, and the finally block restores the console even when an
        // assertion fails.
        Console.SetOut(output);
        try
        {
            var dlg = new SimpleMessageDlg(_ => throw new InvalidOperationException("not asked for"));
            dlg.Message("Trust the server?", true);
            Assert.True(await dlg.ShowAsync());
        }
        finally
        {
            Console.SetOut(previous);
        }
        Assert.StartsWith("Trust the server? (y/n, default y): ", output.ToString());
    }

    [Fact]
    public void Close_ThenCloseAndReadAgainGiveErrors()
    {
        var winst = ConnectToCell("close");
        winst.Browse(null);
        Assert.Null(winst.Close());
        // The second Close gives BadSessionClosed, and the wrapper prints the code as a decimal
        // uint, so 0x80260000 appears as 2149974016.
        Assert.Equal("Session close error: " + 0x80260000u, winst.Close().Error());
        Assert.Contains("BadSessionClosed", winst.Read(Info("Robot.Speed")).Error());
        Assert.Equal("No OPC connection established.", new WrapperInstance().Close().Error());
    }

    [Fact]
    public void Browse_ListsPathsTypesAndArrayFlags()
    {
        var winst = ConnectToCell("browse");
        var (err, info) = winst.Browse(null);
        Assert.Null(err);
        // Paths come depth first in insertion order: Robot, its three variables, Robot.Arm before
        // its Joints, then the root variable Cell.
        Assert.Equal(new[] { "Robot", "Robot.Speed", "Robot.Count", "Robot.Enabled", "Robot.Arm", "Robot.Arm.Joints", "Cell" }, info.Identifiers);
        Assert.Equal(new[] { DataType.Double, DataType.Int32, DataType.Boolean }, info.DataTypes.Skip(1).Take(3));
        // Joints was added as Float with OneDimension rank, which gives Single with the array flag
        // set.
        Assert.Equal((DataType.Single, true), (info.DataTypes[5], info.ArrayFlags[5]));
        Assert.Equal((DataType.String, false), (info.DataTypes[6], info.ArrayFlags[6]));
        Assert.Equal((DataType.Invalid, false), (info.DataTypes[0], info.ArrayFlags[0]));
        Assert.Empty(info.Unbrowsable);

        (err, info) = winst.Browse("Robot.Arm");
        Assert.Equal(new[] { "Joints" }, info.Identifiers);

        (err, info) = winst.Browse("Gripper");
        Assert.Null(err);
        Assert.Empty(info.Identifiers);
        Assert.StartsWith("BadNodeIdUnknown", Assert.Single(info.Unbrowsable));

        var loop = new SimulatedController("opc.tcp://localhost:4840/loop");
        loop.AddVariable("Line.Robot.Speed", DataTypeIds.Double, ValueRanks.Scalar, 1.5);
        // Line.Robot now also points back to Line, closing a cycle, and the expected list names
        // each node once, so the browse must not revisit nodes it has already seen.
        loop.AddReference("Line.Robot", "Line");
        (err, winst) = OpcUaWrapper.Connect(ConfigFile, "opc.tcp://localhost:4840/loop");
        (err, info) = winst.Browse(null);
        Assert.Equal(new[] { "Line", "Line.Robot", "Line.Robot.Speed" }, info.Identifiers);
    }

    [Fact]
    public void Read_FillsValuesAndStatusCodes()
    {
        var winst = ConnectToCell("read");
        winst.Browse(null);
        // Gripper is unknown and Robot is an Object node, so both keep null values, with
        // BadNodeIdUnknown and BadAttributeIdInvalid.
        var info = Info("Robot.Speed", "Gripper", "Cell", "Robot.Arm.Joints", "Robot");
        Assert.Null(winst.Read(info));
        Assert.Equal(new object[] { 1.5, null, "A1", new float[] { 0.5f, 1f }, null }, info.Values);
        Assert.Equal(new uint[] { 0, 0x80340000, 0, 0, 0x80350000 }, info.StatusCodes);
    }

    [Fact]
    public void Write_StoresTypedValuesAndRejectsWrongTypes()
    {
        var winst = ConnectToCell("write");
        winst.Browse(null);
        var info = Info("Robot.Speed", "Gripper", "Robot.Count", "Robot");
        // The simulator matches exact CLR types: 2.5 fits the Double Speed, "seven" does not fit
        // the Int32 Count, and Robot is not writable.
        info.Values = new object[] { 2.5, 1.0, "seven", 1 };
        Assert.Null(winst.Write(info));
        Assert.Equal(0u, info.StatusCodes[0]);
        Assert.Equal("BadNodeIdUnknown", OpcUaWrapper.StatusText(info.StatusCodes[1]));
        Assert.True(OpcUaWrapper.IsBadStatus(info.StatusCodes[2]));
        Assert.Equal("BadTypeMismatch", OpcUaWrapper.StatusText(info.StatusCodes[2]));
        Assert.Equal("BadNotWritable", OpcUaWrapper.StatusText(info.StatusCodes[3]));
        Assert.False(OpcUaWrapper.IsBadStatus(0));

        winst.Read(info);
        Assert.Equal(new object[] { 2.5, 1.0, 7, null }, info.Values);
    }

    [Fact]
    public void WriteString_ConvertsToBrowsedTypes()
    {
        var winst = ConnectToCell("writestring");
        winst.Browse(null);
        var info = Info("Robot.Speed", "Robot.Count", "Robot.Enabled", "Cell");
        // Each string is converted to the type found by Browse, so "True" is stored as true and
        // "42" as an int, and all four statuses stay 0.
        info.Values = new object[] { "3.25", "42", "True", "B2" };
        Assert.Null(winst.WriteString(info));
        Assert.Equal(new uint[4], info.StatusCodes);

        winst.Read(info);
        Assert.Equal(new object[] { 3.25, 42, true, "B2" }, info.Values);
    }
}
