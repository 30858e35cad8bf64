/*
 * Declares the two banner styles and five banner sound choices.
 */
namespace ValdeTra.UI
{
    internal enum BannerStyle { Threat, Triumph }
    internal enum BannerSound { None, Alarm, Howl, Legend, Fanfare }
}
