// Stand-in for Siemens NX's NXOpen.Features.Feature: the base of every modelling feature.
namespace NXOpen.Features
{
    public class Feature : NXObject
    {
    }
}
