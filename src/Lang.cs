/*
 * Declares supported languages and the settings choice, which adds Auto.
 */
namespace ValdeTra
{
    internal enum Lang { Ru, En, Uk, Fr, De, Pl }

    internal enum LanguageChoice { Auto, Russian, English, Ukrainian, French, German, Polish }
}
