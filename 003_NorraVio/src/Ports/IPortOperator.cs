/*
 * Defines reading and writing of one integer port value.
 */
using System.IO.MemoryMappedFiles;

namespace NorraVio.Ports
{
    interface IPortOperator {
        int ReadPort ();
        void WritePort (int port);
    }
}
