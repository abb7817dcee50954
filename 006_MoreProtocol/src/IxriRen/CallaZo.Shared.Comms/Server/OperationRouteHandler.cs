using Newtonsoft.Json.Linq;
namespace CallaZo.Shared.Comms.Server
{
}
