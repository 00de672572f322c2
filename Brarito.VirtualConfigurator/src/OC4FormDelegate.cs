using System.Windows.Forms;

namespace Brarito.VirtualConfigurator
{
    /// <summary>
    /// OC4Form delegate
    /// </summary>
    /// <param name="winHandle">Window handle</param>
    /// <returns></returns>
    public delegate string OC4FormDelegate(int winHandle);
}
