// Stand-in for the decoder of the parts' hidden resources (ResourceStrings, Constants). The resources stay hidden:
// it decodes nothing, so what rests on them stops here.
internal static class ResourceStreamDecoder
{
    public static System.IO.Stream Decode(System.IO.Stream stream) =>
        throw new System.NotSupportedException("The part's strings and constants are hidden resources and are not decoded here.");
}
