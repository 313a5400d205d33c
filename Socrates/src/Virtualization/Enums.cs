/*
 * Defines actor event codes and scene fade styles. ActorEventType gives each member an explicit
 * number, while SceneFadeType numbers its members implicitly, from None as 0 to Normal as 3.
 */
namespace Socrates.Virtualization
{
    /// <summary>
    /// Enum describing the different types of Actor actions.
    /// </summary>
    public enum ActorEventType
    {
        /// <summary>
        /// Identifies the beginning of the action, where its initial values are set.
        /// </summary>
        BeginPlacement = 0x00,

        /// <summary>
        /// Identifies the change of actor action
        /// </summary>
        ActionChange = 0x01,

        /// <summary>
        /// Identifies a change of actor costume
        /// </summary>
        CostumeChange = 0x02,
        
        /// <summary>
        /// Identifies a Stretch event
        /// </summary>
        Stretch = 0x04,

        /// <summary>
        /// Identifies a Scale event (mutually exclusive with Stretch)
        /// </summary>
        Scale = 0x05,

        /// <summary>
        /// Code 0x06; no member holds 0x03 or 0x09, so casting those values gives an unnamed
        /// ActorEventType.
        /// </summary>
        Unknown06 = 0x06,

        /// <summary>
        /// Identifies a translation event
        /// </summary>
        Translate = 0x07,

        /// <summary>
        /// Identifies a freeze frame event (i.e. stop the animation for a short while)
        /// </summary>
        FreezeFrame = 0x08,

        /// <summary>
        /// Code 0x0A, between FreezeFrame and EndPlacement.
        /// </summary>
        ActionUnk = 0x0A,

        /// <summary>
        /// Identifies the end of the action
        /// </summary>
        EndPlacement = 0x0B,

        /// <summary>
        /// Code 0x0C, the highest value in the enum.
        /// </summary>
        Rotation = 0x0C
    }

    /// <summary>
    /// Enum describing how scenes are faded
    /// </summary>
    public enum SceneFadeType
    {
        /// <summary>
        /// No fade, which is actually unused
        /// </summary>
        None,

        /// <summary>
        /// Standard black fade
        /// </summary>
        Black,

        /// <summary>
        /// White fade, mainly used for the Japanese Prologue
        /// </summary>
        White,

        /// <summary>
        /// Normal fade, which is actually unused
        /// </summary>
        Normal
    }


}
