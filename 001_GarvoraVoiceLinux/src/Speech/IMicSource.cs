/*
 * Blocking source of PCM chunks that the speech engine reads and disposes.
 */
namespace Garvora.Voice.Linux.Speech;

public interface IMicSource : IDisposable { byte[] Read(); }
