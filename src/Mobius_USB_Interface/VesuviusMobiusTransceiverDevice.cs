using System.Management.Instrumentation;
using lorbeRo_Log;
using Mobius_USB_Interface;

namespace Mobius_USB_Interface
{
}
