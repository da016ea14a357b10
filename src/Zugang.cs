/*
 * Saved access settings: protected key, model and API address.
 */
namespace Textkorrektur
{
// Ein eingerichteter Zugang.
public class Zugang
{
    public string SchluesselGeschuetzt { get; set; }
    public string Modell { get; set; }
    public string ApiAdresse { get; set; }
}
}
