namespace Logos
{
}
