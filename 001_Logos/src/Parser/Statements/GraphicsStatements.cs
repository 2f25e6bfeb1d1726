using System.Linq.Expressions;
using Logos.Expressions;
using Logos.Utility;
using Logos.Functions;
using Logos.Functions.TurtleFuncs;

namespace Logos
{
}
