/*
 * Carries PLC input and output images as digital bytes and analog floats.
 */
namespace Torrozo.TritonC.RT.PLC
{
    public struct PLC_INPUT_DATA
    {
        public byte[] DI;
        public float[] AI;
    }

    public struct PLC_OUTPUT_DATA
    {
        public byte[] DO;
        public float[] AO;
    }
}
