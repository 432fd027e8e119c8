/*
 * Shares one set of scaled normal and critical-damage ship frames for each ship type and sail
 * color across all enemy ships. A dictionary keyed by that pair is guarded by a single lock, so
 * lookups and stores from different threads see a consistent map. The cache owns the bitmaps:
 * Store keeps the first set for a key and disposes any later duplicate, and Clear disposes
 * everything. Get and GetCritical hand out the stored arrays themselves, so those arrays stay
 * valid only until Clear.
 */
using System;
using System.Collections.Generic;
using System.Drawing;

namespace DesktopGalleonReborn.Game.Battle
{
    public static class EnemyShipFrameCache
    {
        /// <summary>
        /// Value key that compares type and sail color, with a matching hash, so dictionary lookups
        /// treat equal pairs as one entry.
        /// </summary>
        private readonly struct CacheKey : IEquatable<CacheKey>
        {
            public EnemyShip.EnemyShipType ShipType { get; }
            public EnemySailColor SailColor { get; }

            public CacheKey(
                EnemyShip.EnemyShipType shipType,
                EnemySailColor sailColor)
            {
                ShipType = shipType;
                SailColor = sailColor;
            }

            public bool Equals(CacheKey other)
            {
                return ShipType == other.ShipType &&
                       SailColor == other.SailColor;
            }

            public override bool Equals(object? obj)
            {
                return obj is CacheKey other &&
                       Equals(other);
            }

            public override int GetHashCode()
            {
                return HashCode.Combine(
                    ShipType,
                    SailColor);
            }
        }

        /// <summary>
        /// Keeps the normal and critical arrays for one key together so both are stored and removed
        /// as a unit.
        /// </summary>
        private sealed class CachedFrameSet
        {
            public Bitmap[] NormalFrames { get; }
            public Bitmap[] CriticalFrames { get; }

            public CachedFrameSet(
                Bitmap[] normalFrames,
                Bitmap[] criticalFrames)
            {
                NormalFrames = normalFrames;
                CriticalFrames = criticalFrames;
            }
        }

        private static readonly object cacheLock = new object();

        private static readonly Dictionary<
            CacheKey,
            CachedFrameSet
        >
        frameSets =
            new Dictionary<CacheKey, CachedFrameSet>();

        public static bool Contains(
            EnemyShip.EnemyShipType shipType,
            EnemySailColor sailColor)
        {
            CacheKey key = new CacheKey(shipType, sailColor);

            lock (cacheLock)
            {
                return frameSets.ContainsKey(key);
            }
        }

        /// <summary>
        /// Returns null when the pair has not been stored; the lookup runs under the lock, but the
        /// caller uses the returned array outside it.
        /// </summary>
        public static Bitmap[]? Get(
            EnemyShip.EnemyShipType shipType,
            EnemySailColor sailColor)
        {
            CacheKey key = new CacheKey(shipType, sailColor);

            lock (cacheLock)
            {
                if (frameSets.TryGetValue(
                    key,
                    out CachedFrameSet? cachedFrameSet))
                {
                    return cachedFrameSet.NormalFrames;
                }
            }

            return null;
        }

        public static Bitmap[]? GetCritical(
            EnemyShip.EnemyShipType shipType,
            EnemySailColor sailColor)
        {
            CacheKey key = new CacheKey(shipType, sailColor);

            lock (cacheLock)
            {
                if (frameSets.TryGetValue(
                    key,
                    out CachedFrameSet? cachedFrameSet))
                {
                    return cachedFrameSet.CriticalFrames;
                }
            }

            return null;
        }

        /// <summary>
        /// After this call the caller must not dispose the arrays it passed in, and if the key
        /// already existed, those arrays are disposed here, so callers should read the frames back
        /// through Get and GetCritical.
        /// </summary>
        public static void Store(
            EnemyShip.EnemyShipType shipType,
            EnemySailColor sailColor,
            Bitmap[] normalFrames,
            Bitmap[] criticalFrames)
        {
            CacheKey key = new CacheKey(shipType, sailColor);

            lock (cacheLock)
            {
                bool alreadyCached = frameSets.ContainsKey(key);

                if (alreadyCached)
                {
                    foreach (Bitmap frame in normalFrames)
                        frame.Dispose();

                    foreach (Bitmap frame in criticalFrames)
                        frame.Dispose();

                    return;
                }

                frameSets.Add(
                    key,
                    new CachedFrameSet(
                        normalFrames,
                        criticalFrames));
            }
        }

        /// <summary>
        /// Disposes every cached bitmap before emptying the map; any ship still holding arrays from
        /// Get is left with disposed bitmaps, so this belongs at a point where no ship will draw
        /// again.
        /// </summary>
        public static void Clear()
        {
            lock (cacheLock)
            {
                foreach (CachedFrameSet frameSet in frameSets.Values)
                {
                    foreach (Bitmap frame in frameSet.NormalFrames)
                        frame.Dispose();

                    foreach (Bitmap frame in frameSet.CriticalFrames)
                        frame.Dispose();
                }

                frameSets.Clear();
            }
        }
    }
}
