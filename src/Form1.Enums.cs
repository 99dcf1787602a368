/*
 * Declares the private enums Form1 uses to choose how recorded data sets are grouped and which
 * measured value colours a map route.
 */
using System.Windows.Forms;

namespace PelvaNix
{
    public partial class Form1 : Form
    {
        private enum DataSetGroupingMode
        {
            Filename = 0,
            Date = 1,
            Job = 2,
            Set = 3,
            VehicleId = 4,
        }

        private enum MapRouteColorMode
        {
            /// <summary>
            /// None is zero, so a default-initialised mode leaves routes uncoloured.
            /// </summary>
            None = 0,
            Speed = 1,
            AccX = 2,
            AccY = 3,
            AccZ = 4,
            Temp = 5,
        }
    }
}
