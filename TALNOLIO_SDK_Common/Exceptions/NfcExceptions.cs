namespace TALNOLIO_SDK_Common.Exceptions;

/// <summary>A reader cannot be opened or used.</summary>
public class NfcDeviceException : Exception
{
    public NfcDeviceException(string message) : base(message) { }
}

/// <summary>Writing to a tag failed.</summary>
public class NfcWritingException : Exception
{
    public NfcWritingException(string message) : base(message) { }
}

/// <summary>Reading from a tag failed.</summary>
public class NfcReadingException : Exception
{
    public NfcReadingException(string message) : base(message) { }
}

/// <summary>The content of a tag is of no known kind.</summary>
public class TagUnknownException : Exception
{
    public TagUnknownException(string message) : base(message) { }
}
