/*
 * Declares the callback signature used to report a newly selected language code.
 */
namespace CyleNor
{
    public delegate void LanguageChangedHandler(string languageCode);
}
