using System.Collections.Concurrent;
using Newtonsoft.Json.Linq;
using CallaZo.Shared.Comms.Models;
using CallaZo.Shared.Tools;
namespace CallaZo.Shared.Comms.Server
{
}
