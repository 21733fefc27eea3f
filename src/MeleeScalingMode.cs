/*
 * Declares three scaling modes, numbered zero to two in declaration order.
 */
namespace WiderBlasts
{
    internal enum MeleeScalingMode
    {
        /// <summary>
        /// Zero, so unset fields of this type default here.
        /// </summary>
        Off,
        NonPrimary,
        All
    }
}
