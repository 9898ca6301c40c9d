/*
 * Holds the TritonC runtime's fixed settings: system name, database name, configuration file names
 * and the PLC IO block layout, with separate local and remote entries. SetDefaultConfig has an
 * empty body, so calling it changes nothing.
 */
using Torrozo.Core.RT.PLC;
using Torrozo.Core.RT.Simulator;

namespace Torrozo.TritonC.RT
{
    public class RtInstance
    {
        public const string SystemName = "TritonC";

        public const string DbName = "tritoncdb";
        public const string DeviceModelFileName = "DeviceModel.Hz.xml";
        public const string LocalIoDefineFileName = "_ioDefineTritonC.xml";
        public const string LocalPlcIpAddress = "192.168.10.10";
        /// <summary>
        /// Base offsets for each IO kind on the local PLC. Digital inputs and outputs use WR
        /// blocks, and analog inputs and outputs use D blocks.
        /// </summary>
        public const int LocalPlcIoBaseDi = 20;
        public const int LocalPlcIoBaseDo = 0;
        public const int LocalPlcIoBaseAi = 2000;
        public const int LocalPlcIoBaseAo = 1000;
        public const BlockType LocalPlcDiType = BlockType.WR;
        public const BlockType LocalPlcDoType = BlockType.WR;
        public const BlockType LocalPlcAiType = BlockType.D;
        public const BlockType LocalPlcAoType = BlockType.D;
        /// <summary>
        /// Block lengths: 160 for each digital direction and 150 for each analog direction.
        /// </summary>
        public const int LocalPlcDiBlockLength = 160;
        public const int LocalPlcDoBlockLength = 160;
        public const int LocalPlcAiBlockLength = 150;
        public const int LocalPlcAoBlockLength = 150;

        public const string RemoteIoDefineFileName = "";
        public const string RemotePlcIpAddress = "";
        public const int RemotePlcIoBaseDi = 0;
        public const int RemotePlcIoBaseDo = 0;
        public const int RemotePlcIoBaseAi = 0;
        public const int RemotePlcIoBaseAo = 0;
        /// <summary>
        /// The remote side declares block types for digital IO only; it has no analog types or
        /// block lengths.
        /// </summary>
        public const BlockType RemotePlcDiType = BlockType.WR;
        public const BlockType RemotePlcDoType = BlockType.WR;

        public const string InterlockFileName = "Interlock.TritonC.xml";
        public const string RecipeFormatFileName = "RecipeFormat.xml";

        public static void SetDefaultConfig()
        {
        }
    }
}
