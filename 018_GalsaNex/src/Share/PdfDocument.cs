namespace GalsaNex.Share;

public sealed class PdfDocument
{
}

public sealed class PdfCanvas
{
}
