/*
 * Defines a one-method contract through which implementers return a PNConfiguration.EReadOnly
 * value.
 */
using System.Windows.Forms;

namespace PNAdminClient
{
  public interface ICustomPropertyAdd
  {
    PNConfiguration.EReadOnly ReadOnly();
  }
}
