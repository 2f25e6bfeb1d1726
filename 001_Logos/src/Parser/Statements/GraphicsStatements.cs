using System.Linq.Expressions;
using Logos.Expressions;
using Logos.Functions;

namespace Logos
{
}
