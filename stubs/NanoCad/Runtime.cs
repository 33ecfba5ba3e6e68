// Stand-in for nanoCAD's managed API (Teigha.Runtime, Teigha.Colors, Teigha.GraphicsSystem), not
// the real library.
using System;

namespace Teigha.Runtime
{
    public enum ErrorStatus
    {
        OK = 0,
        NotApplicable,
        InvalidInput,
        KeyNotFound,
        DuplicateKey,
        NullObjectId,
        WasErased,
        NotOpenForWrite,
        WrongObjectType,
        UserBreak,
        NoActiveTransactions,
        CannotExplodeEntity,
        InvalidIndex
    }

    public class Exception : System.Exception
    {
        public Exception(ErrorStatus status) : base(status.ToString()) { ErrorStatus = status; }
        public Exception(ErrorStatus status, string message) : base(message) { ErrorStatus = status; }
        public ErrorStatus ErrorStatus { get; }
    }

    public interface IExtensionApplication
    {
        void Initialize();
        void Terminate();
    }

    [AttributeUsage(AttributeTargets.Assembly)]
    public sealed class ExtensionApplicationAttribute : Attribute
    {
        public ExtensionApplicationAttribute(Type type) { Type = type; }
        public Type Type { get; }
    }

    [AttributeUsage(AttributeTargets.Assembly, AllowMultiple = true)]
    public sealed class CommandClassAttribute : Attribute
    {
        public CommandClassAttribute(Type type) { Type = type; }
        public Type Type { get; }
    }

    [AttributeUsage(AttributeTargets.Method)]
    public sealed class CommandMethodAttribute : Attribute
    {
        public CommandMethodAttribute(string globalName) { GlobalName = globalName; }
        public string GlobalName { get; }
    }

    [AttributeUsage(AttributeTargets.Method)]
    public sealed class LispFunctionAttribute : Attribute
    {
        public LispFunctionAttribute(string globalName) { GlobalName = globalName; }
        public string GlobalName { get; }
    }

    public abstract class DisposableWrapper : IDisposable
    {
        public bool IsDisposed { get; private set; }

        public void Dispose()
        {
            if (IsDisposed) return;
            IsDisposed = true;
            DeleteUnmanagedObject();
        }

        protected virtual void DeleteUnmanagedObject() { }
    }

    public abstract class RXObject : DisposableWrapper
    {
        public RXClass GetRXClass() => RXClass.GetClass(GetType());
    }

    public sealed class RXClass
    {
        private RXClass(Type type) { Type = type; }
        public Type Type { get; }
        /// <summary>
        /// The name is "AcDb" plus the managed type name. In this stub, DBPoint gives AcDbDBPoint
        /// and DBText gives AcDbDBText, unlike the library, whose runtime class names for these are
        /// AcDbPoint and AcDbText.
        /// </summary>
        public string Name => "AcDb" + Type.Name;

        /// <summary>
        /// The DXF name of the class, as a DXF file spells it.
        /// </summary>
        public string DxfName => DxfNames.Of(Type);

        public static RXClass GetClass(Type type) => new RXClass(type);
    }

    internal static class DxfNames
    {
        internal static string Of(Type type)
        {
            for (; type != null; type = type.BaseType)
            {
                switch (type.Name)
                {
                    case "DBPoint": return "POINT";
                    case "Line": return "LINE";
                    case "Polyline": return "LWPOLYLINE";
                    case "AttributeReference": return "ATTRIB";
                    case "AttributeDefinition": return "ATTDEF";
                    case "DBText": return "TEXT";
                    case "MText": return "MTEXT";
                    case "MInsertBlock":
                    case "BlockReference": return "INSERT";
                    case "MLeader": return "MULTILEADER";
                    case "Leader": return "LEADER";
                    case "Dimension": return "DIMENSION";
                    case "Hatch": return "HATCH";
                    case "Table": return "ACAD_TABLE";
                    case "Xline": return "XLINE";
                    case "Ray": return "RAY";
                    case "Region": return "REGION";
                    case "Solid": return "SOLID";
                    case "Trace": return "TRACE";
                    case "BlockTableRecord": return "BLOCK_RECORD";
                    case "LayerTableRecord": return "LAYER";
                    case "TextStyleTableRecord": return "STYLE";
                    case "DimStyleTableRecord": return "DIMSTYLE";
                    case "RegAppTableRecord": return "APPID";
                    case "DBDictionary": return "DICTIONARY";
                    case "Xrecord": return "XRECORD";
                    case "MLeaderStyle": return "MLEADERSTYLE";
                    case "TableStyle": return "TABLESTYLE";
                }
            }
            // A type whose chain of base types matches none of the cases, such as Circle or Arc,
            // gets an empty DXF name in this stub. The library instead gives each database class
            // its own DXF name, such as CIRCLE or ARC.
            return string.Empty;
        }
    }

    /// <summary>
    /// Progress shown in the host's status bar; here it shows nothing.
    /// </summary>
    public sealed class ProgressMeter : DisposableWrapper
    {
        public void Start(string message) { }
        public void SetLimit(int limit) { }
        public void MeterProgress() { }
        public void Stop() { }
    }
}

namespace Teigha.Colors
{
    public enum ColorMethod
    {
        ByLayer = 0xC0,
        ByBlock = 0xC1,
        ByColor = 0xC2,
        ByAci = 0xC3,
        None = 0xC8
    }

    public sealed class Color : Teigha.Runtime.DisposableWrapper
    {
        private Color(ColorMethod method, short index, byte red, byte green, byte blue)
        {
            ColorMethod = method; ColorIndex = index; Red = red; Green = green; Blue = blue;
        }

        public ColorMethod ColorMethod { get; }
        public short ColorIndex { get; }
        public byte Red { get; }
        public byte Green { get; }
        public byte Blue { get; }
        public System.Drawing.Color ColorValue => System.Drawing.Color.FromArgb(Red, Green, Blue);

        public static Color FromColorIndex(ColorMethod method, short index)
        {
            var rgb = IndexToRgb(method == ColorMethod.ByAci ? index : (short)7);
            return new Color(method, method == ColorMethod.ByLayer ? (short)256 : method == ColorMethod.ByBlock ? (short)0 : index, rgb.R, rgb.G, rgb.B);
        }

        public static Color FromRgb(byte red, byte green, byte blue) => new Color(ColorMethod.ByColor, -1, red, green, blue);

        /// <summary>
        /// The first nine indexes of the CAD palette; the rest get a grey of their index.
        /// </summary>
        private static (byte R, byte G, byte B) IndexToRgb(short index)
        {
            switch (index)
            {
                case 1: return (255, 0, 0);
                case 2: return (255, 255, 0);
                case 3: return (0, 255, 0);
                case 4: return (0, 255, 255);
                case 5: return (0, 0, 255);
                case 6: return (255, 0, 255);
                case 7: return (255, 255, 255);
                case 8: return (128, 128, 128);
                case 9: return (192, 192, 192);
                default: return ((byte)index, (byte)index, (byte)index);
            }
        }
    }
}

namespace Teigha.GraphicsSystem
{
    public sealed class GraphicsKernel
    {
    }

    public sealed class Device
    {
        public System.Drawing.Color BackgroundColor { get; set; } = System.Drawing.Color.FromArgb(33, 40, 48);
    }

    public sealed class Manager
    {
        private readonly Device _device = new Device();
        public Device GetGUIDevice(GraphicsKernel kernel) => _device;
    }
}
