/*
 * Groups downloaded geo resource payloads into a batch whose Dispose wipes each payload's bytes,
 * and CheckOpen throws once that has happened.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Security.Cryptography;
using Dordator.Shared;

namespace Dordator.Client.Runtime
{
    internal sealed record GeoResourceDownloadItem(
        GeoResourceSource Source,
        byte[] Bytes,
        GeoResourceInspection Inspection)
    {
        /// <summary>
        /// Key and length are joined without a separator, so key "a" with 12 bytes gives "a12".
        /// </summary>
        public override string ToString() => $"{Source.Key}{Bytes.Length}";
    }

    internal sealed class GeoResourceDownloadBatch : IDisposable
    {
        private readonly IReadOnlyList<GeoResourceDownloadItem> items;
        private bool disposed;
        public GeoResourceDownloadBatch(IReadOnlyList<GeoResourceDownloadItem> items)
        {
            // Snapshots the list, but the byte arrays stay shared with the caller.
            this.items = Array.AsReadOnly(items.ToArray());
        }
        internal IReadOnlyList<GeoResourceDownloadItem> Items => items;
        internal void CheckOpen()
        {
            ObjectDisposedException.ThrowIf(disposed, this);
        }
        public void Dispose()
        {
            if (disposed)
            {
                return;
            }

            // Set first, so a second Dispose returns early.
            disposed = true;

            foreach (GeoResourceDownloadItem item in Items)
            {
                // Zeroes the array in place, so every holder of the array sees zeros.
                CryptographicOperations.ZeroMemory(item.Bytes);
            }
        }
    }
}
