/*
 * Keeps restored message content in memory, one stream per path. GetMessageStream hands back the
 * same stream for a repeated path and creates an empty one the first time. Messages rewinds each
 * stream before yielding it. Dispose releases every stream and drops the dictionary, so the
 * instance can't be used afterwards.
 */
using System;
using System.Collections.Generic;
using System.IO;

namespace Prisafen.CloudBackup.Core.Operation {
    public class MailRestoreHandlerMessageStorage : IDisposable {
        private Dictionary<string, MessageStorageInfo> _messages = new();

        public Stream GetMessageStream(string path) {
            if (_messages.ContainsKey(path)) {
                // Repeated calls for one path return the same stream, so writes for that path add
                // to one buffer.
                return _messages[path].Stream;
            } else {
                // The stored stream is the copy made by the constructor, not this empty
                // MemoryStream.
                var info = new MessageStorageInfo(path, new MemoryStream());
                _messages.Add(path, info);
                return info.Stream;
            }
        }

        public long Entries => _messages.Count;

        public IEnumerable<KeyValuePair<string, Stream>> Messages {
            get {
                foreach (var entry in _messages) {
                    // ensure stream is at start position
                    entry.Value.Stream.Seek(0, SeekOrigin.Begin);

                    yield return new KeyValuePair<string, Stream>(entry.Key, entry.Value.Stream);
                }
            }
        }

        public void Dispose() {
            foreach (var entry in _messages) {
                entry.Value.Dispose();
            }
            _messages = null;
        }
    }

    /// <summary>
    /// Holds its own MemoryStream filled with a copy of the given stream from position 0; the given
    /// stream must support Seek and is not disposed here.
    /// </summary>
    internal class MessageStorageInfo : IDisposable {
        public MessageStorageInfo(string path, Stream stream) {
            Path = path ?? throw new ArgumentNullException(nameof(path));
            Stream = new MemoryStream();
            stream.Seek(0, SeekOrigin.Begin);
            stream.CopyTo(Stream);
        }

        public string Path { get; }
        public Stream Stream { get; private set; }

        public void Dispose() {
            if (Stream != null) {
                try {
                    Stream.Dispose();
                } finally {
                    // Clearing the reference makes a second Dispose call do nothing.
                    Stream = null;
                }
            }
        }
    }
}
