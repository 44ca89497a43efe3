// PLACEHOLDER (skeleton): replaced by the stand-in for the MediaDevices library.
namespace MediaDevices
{
    public sealed class MediaDevice { }
}
