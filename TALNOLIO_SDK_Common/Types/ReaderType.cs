/*
 * A closed set of reader kinds: the private constructor lets only these four instances exist, and
 * with no Equals override each is compared by reference.
 */
namespace TALNOLIO_SDK_Common.Types;

/// <summary>
/// The kinds of reader the API supports.
/// </summary>
public class ReaderType
{
    public static readonly ReaderType DLogicUfrNano = new("D-Logic uFR Nano");
    public static readonly ReaderType DLogicUfrNanoOnline = new("D-Logic uFR Nano Online");
    public static readonly ReaderType DLogicUfrClassic = new("D-Logic uFR Classic");
    public static readonly ReaderType DLogicUfrXl = new("D-Logic uFR XL");

    private ReaderType(string fullname)
    {
        Fullname = fullname;
    }

    public string Fullname { get; }
}
