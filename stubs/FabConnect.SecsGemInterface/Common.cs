// Stand-in for the FabConnect SECS/GEM library (no HSMS/TCP transport).
using System;
using System.Collections.Generic;
using System.Globalization;

namespace FabConnect.SecsGemInterface.Common
{
    public enum SECsFormat { List, Binary, Boolean, String, I4, U1, U4, F4, F8 }

    public enum AttributeType { SVID, ECV, DVVAL }

    public enum PPAcknowledge : byte { PROCPROGRAMACCEPTED, PERMISSION_NOT_GRANTED, CANNOT_PERFORM_NOW, NOT_DONE }

    // Value = stream * 100 + function.
    public enum PrimaryEventType
    {
        S7F3_ProcessProgramSend = 703,
        S7F5_ProcessProgramRequest = 705,
        S7F19_CurrentEPPDRequest = 719,
        S7F25_ProcessProgramVerificationSend = 725
    }

    public class SECsDataItem
    {
        private readonly List<SECsDataItem> _items = new List<SECsDataItem>();

        public SECsDataItem(SECsFormat format) => Format = format;

        public string Name { get; set; }
        public object Value { get; set; }
        public SECsFormat Format { get; }
        public int Count => _items.Count;
        public SECsDataItem this[int index] => _items[index];

        public SECsDataItem AddList() => Add(null, null, SECsFormat.List);
        public SECsDataItem Add(string name, object value) => Add(name, value, value is bool ? SECsFormat.Boolean : value is byte[] ? SECsFormat.Binary : value is float ? SECsFormat.F4 : SECsFormat.String);
        public void Clear() => _items.Clear();

        public SECsDataItem Add(string name, object value, SECsFormat format)
        {
            if (Format != SECsFormat.List)
            {
                throw new InvalidOperationException("Only a list item has children");
            }
            var item = new SECsDataItem(format) { Name = name, Value = value };
            _items.Add(item);
            return item;
        }

        public override string ToString() => Format == SECsFormat.List ? "[" + string.Join(", ", _items) + "]" : Convert.ToString(Value, CultureInfo.InvariantCulture);
    }

    public class SECsMessage
    {
        public SECsMessage(int stream, int function, bool replyExpected)
        {
            Stream = stream;
            Function = function;
            ReplyExpected = replyExpected;
        }

        public int Stream { get; }
        public int Function { get; }
        public bool ReplyExpected { get; }
        public SECsDataItem DataItem { get; } = new SECsDataItem(SECsFormat.List);
        public override string ToString() => "S" + Stream + "F" + Function + " " + DataItem;
    }

    public class SECsEventArgs : EventArgs
    {
    }

    public class SECsPrimaryInEventArgs : SECsEventArgs
    {
        public PrimaryEventType EventId { get; set; }
        public SECsMessage Inputs { get; set; }
        public int TransactionID { get; set; }
    }

    public class SECsTransaction
    {
        public int Id { get; set; }
        public SECsMessage Primary { get; set; }
    }
}

namespace FabConnect.SecsGemInterface.Common.ToolModel
{
    public enum SECSFormats { listFMT, binaryFMT, booleanFMT, asciiFMT, i4FMT, u4FMT, f4FMT, f8FMT }

    public class VariableType
    {
        public string logicalName { get; set; }
        public SECSFormats valueType { get; set; }
    }

    public class VariableCollection : List<VariableType>
    {
        public bool IsExistLogicalName(string name) => Exists(v => v.logicalName == name);
    }

    public class StatusVariables
    {
        public VariableCollection SVIDCollection { get; } = new VariableCollection();
    }

    public class DataVariables
    {
        public VariableCollection DVIDCollection { get; } = new VariableCollection();
    }

    public class EquipmentModel
    {
        public StatusVariables StatusVariables { get; } = new StatusVariables();
        public DataVariables DataVariables { get; } = new DataVariables();
    }
}
