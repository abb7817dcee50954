using CallaZo.Shared.Tools;
namespace CallaZo.Shared.Comms.Server
{
}
