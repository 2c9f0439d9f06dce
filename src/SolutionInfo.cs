/*
 * Holds two text fields, Mistake and Steps, both starting empty.
 */
using System.Windows.Forms;

namespace EffTest
{
    public class SolutionInfo
    {
        public string Mistake = "";
        public string Steps = "";
    }
}
