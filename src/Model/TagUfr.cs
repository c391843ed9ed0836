using TALNOLIO_SDK_Common.Model;

namespace DRARONIX.Model;

/// <summary>
/// A tag read by or written with a uFR reader.
/// </summary>
public class TagUfr : Tag
{
}
