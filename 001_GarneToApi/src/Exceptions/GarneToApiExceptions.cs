// Named by `using` in the patch planner and batch executor interfaces; neither calls a type of
// it, so the namespace is declared without one.
namespace GarneTo.Api.Exceptions
{
}
