using Newtonsoft.Json.Linq;
using CallaZo.Shared.Comms.Models;

namespace CallaZo.Shared.Comms.Server
{
}
