/*
 * Names what to do to a wound, with None as the zero default.
 */
namespace JalleDex.Core.Ck3
{
    public enum WoundAction { None, Add, Advance, Kill }
}
