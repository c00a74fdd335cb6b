/*
 * Pools image surfaces (GDI+ Bitmaps and RawBitmaps) and hands them out wrapped in ImageLocks.
 * GetImageLock first asks SearchInCache for a free surface of the same type, size and format, and
 * allocates a new one only if none is found. ConvertToImageLock then records the surface in the
 * locked list, with this manager as the lock's owner. ReturnToPool moves a recorded surface into
 * the free list inside a CachedItem that counts misses; SearchInCache discards items that keep
 * missing and trims the free list. Both lists are shared by all callers of the single Instance and
 * are only touched under lock(this).
 */
using System;
using System.Diagnostics;
using System.Collections;
using System.Drawing;
using System.Drawing.Imaging;

namespace TelveTix.CoreGraphics
{
    public class ImageManager
    {
        // the pools maintains free/locked states
        private ArrayList bitmapPoolFree = new ArrayList();
        /// <summary>
        /// Holds the bare surfaces (Bitmap or RawBitmap) from the moment they are handed out until
        /// ReturnToPool finds them, whereas bitmapPoolFree holds CachedItem wrappers instead.
        /// </summary>
        private ArrayList bitmapPoolLocked = new ArrayList();
        /// <summary>
        /// Updated only inside SearchInCache, under the same lock that guards the two lists.
        /// </summary>
        private CacheStats stats = new CacheStats();

        // we only want one manager, created by a private static constructor singleton.
        public static ImageManager Instance { get { return StaticConstructor.Instance; } }

        /// <summary>
        /// Passed through to ImageLock; GetImageLock always asks for ReadWrite.
        /// </summary>
        public enum LockType 
        {
            Read,
            ReadWrite
        }
        
        /// <summary>
        /// Private so that the nested StaticConstructor is the only place an instance is created.
        /// </summary>
        private ImageManager() {}
        
        /// <summary>
        /// Convert from one pixel format to another, disposing the original lock once its data has been copied.
        /// </summary>
        /// <param name="image"></param>
        /// <param name="pxlFmt"></param>
        /// <returns></returns>
        public ImageLock Convert(ImageLock image, PixelFormat pxlFmt)
        {
            ImageLock imageLock = image;

            // The caller owns whichever lock comes back: the input itself when the formats already
            // match, or a fresh pooled lock after the input has been disposed.
            if (image.PixelFormat != pxlFmt)
            {
                imageLock = GetImageLock(image.Width, image.Height, pxlFmt);
                Composite.Copy(imageLock, image);

                image.Dispose();
            }

            return imageLock;
        }

        public ImageLock ConvertToImageLock(LockType lockType, Bitmap bitmap, bool transferOwnership)
        {
            // The manager becomes owner only when ownership is transferred; with null the surface
            // never enters the locked list, so ReturnToPool will later ignore it.
            ImageLock imageLock = new ImageLock(bitmap, lockType, transferOwnership ? this : null);

            if (transferOwnership)
            {
                lock (this) 
                {
                    bitmapPoolLocked.Add(bitmap);
                }
            }

            return imageLock;
        }

        public ImageLock ConvertToImageLock(LockType lockType, RawBitmap rawbitmap, bool transferOwnership)
        {
            ImageLock imageLock = new ImageLock(rawbitmap, lockType, transferOwnership ? this : null);

            if (transferOwnership)
            {
                lock (this)
                {
                    bitmapPoolLocked.Add(rawbitmap);
                }
            }

            return imageLock;
        }

        /// <summary>
        /// Wraps the pixels of the ImageLock passed in with a new Bitmap
        /// of the exact type Bitmap, sharing the lock's memory.
        /// </summary>
        /// <param name="imageLock"></param>
        /// <returns></returns>
        public Bitmap BitmapFromImageLock(ImageLock imageLock)
        {
            Bitmap bitmap = null;

            switch (imageLock.PixelFormat)
            {
                case PixelFormat.PArgb32bpp:
                    // The Bitmap wraps Scan0 without copying, so the ImageLock and its memory must
                    // stay alive until the returned Bitmap is disposed.
                    bitmap = new Bitmap(imageLock.Width, imageLock.Height, imageLock.Stride, System.Drawing.Imaging.PixelFormat.Format32bppPArgb, imageLock.Scan0);
                    break;
                default:
                    throw new NotImplementedException("unimplemented pixel type");
            }

            return bitmap;
        }

        internal class CacheStats
        {
            public int Discarded = 0;
            public int Reused = 0;
            public int MaxItems = 0;
        
            public override string ToString()
            {
                return "CacheStats: discarded = " + Discarded + "Reused = " + Reused + "Max Items = " + MaxItems;
            }
        }

        internal class CachedItem
        {
            /// <summary>
            /// Counts searches in which this free item had the requested type but the wrong size or
            /// format; items of another type are never charged a miss.
            /// </summary>
            public int Misses = 0;
            public Object Item = 0;
            public CachedItem(Object item)
            {
                Item = item;
            }
        }

        /// <summary>
        /// Conditional removes calls from non-DEBUG builds; the break fires only when exactly 16
        /// surfaces are tracked across both lists.
        /// </summary>
        [Conditional("DEBUG")]
            public void CheckForLeaks()
        {
            lock (this)
            {
                int locked = this.bitmapPoolLocked.Count;
                int free = this.bitmapPoolFree.Count;

                if (locked + free == 16)
                {
                    Debugger.Break();
                }
            }
        }

        [Conditional("DEBUG")]
            public void Report()
        {
            lock (this)
            {
                int locked = this.bitmapPoolLocked.Count;
                int free = this.bitmapPoolFree.Count;
            }
        }

        /// <summary>
        /// Search the cache for an image of the specified type and pixel format, returning
        /// null if one is not found.
        /// </summary>
        /// <param name="type"></param>
        /// <param name="cx"></param>
        /// <param name="cy"></param>
        /// <param name="pxlFmt"></param>
        /// <returns></returns>
        private object SearchInCache(Type type, int cx, int cy, PixelFormat pxlFmt)
        {
            Object obj = null;

            lock (this) {
                int cFreeItems = bitmapPoolFree.Count;

                // how many items can we fit in the cache at peak usage?
                stats.MaxItems = Math.Max(stats.MaxItems, cFreeItems);

                // Walks from the end, so RemoveAt(i) on a hit or a discard shifts only entries
                // already visited; the newest returns, appended last, are tried first.
                for (int i = cFreeItems - 1; i >= 0; i--)
                {
                    CachedItem item = (CachedItem)bitmapPoolFree[i];

                    if (item.Item.GetType() == type)
                    {
                        // A Bitmap matches only a PArgb32bpp request for a 32bpp premultiplied
                        // surface, while a RawBitmap's format is compared directly with the
                        // request.
                        if (item.Item is Bitmap)
                        {
                            Bitmap bitmap = (Bitmap)item.Item;

                            if (bitmap.Width == cx &&
                                bitmap.Height == cy &&
                                bitmap.PixelFormat == System.Drawing.Imaging.PixelFormat.Format32bppPArgb &&
                                pxlFmt == PixelFormat.PArgb32bpp)
                            {
                                obj = item.Item;
                            }
                        }
                        else
                        {
                            RawBitmap bitmap = (RawBitmap)item.Item;

                            if (bitmap.Width == cx &&
                                bitmap.Height == cy &&
                                bitmap.PixelFormat == pxlFmt)
                            {
                                obj = item.Item;
                            }
                        }

                        if (obj != null)
                        {
                            bitmapPoolFree.RemoveAt(i);
                            stats.Reused++;
                            // The break skips the remaining items, so older entries are not
                            // charged a miss on this search, but the trimming below still runs.
                            break;
                        }

                        item.Misses++;

                        // this image keeps missing, so dispose it
                        // so we can make room
                        if (item.Misses > 3)
                        {
                            // Example: an item that misses on four searches reaches Misses = 4 and
                            // is disposed and removed here, on that fourth miss.
                            stats.Discarded++;

                            if (item.Item is IDisposable)
                            {
                                IDisposable idisp = (IDisposable)item.Item;
                                idisp.Dispose();
                            }

                            bitmapPoolFree.RemoveAt(i);
                        }
                    }
                }

                // Caps the free list at four entries by disposing from index 0, the oldest
                // returns; for example, six free items and no hit leave four, and Discarded rises
                // by two.
                while (bitmapPoolFree.Count > 4)
                {
                    CachedItem item = (CachedItem)bitmapPoolFree[0];

                    stats.Discarded++;

                    if (item.Item is IDisposable)
                    {
                        IDisposable idisp = (IDisposable)item.Item;
                        idisp.Dispose();
                    }

                    bitmapPoolFree.RemoveAt(0);
                }
            }

            return obj;
        }

        /// <summary>
        /// This is the preferred routine for getting a cached and locked image rendering surface
        /// with a certain size and pixel format.
        /// </summary>
        /// <param name="cx"></param>
        /// <param name="cy"></param>
        /// <param name="pxlFmt"></param>
        /// <returns></returns>
        public ImageLock GetImageLock(int cx, int cy, PixelFormat pxlFmt)
        {
            ImageLock imageLock = null;
            Object    obj = null;

            // Mask8bpp, PArgbFloat and MaskFloat are backed by RawBitmap and PArgb32bpp by a GDI+
            // Bitmap; any other format throws before anything is allocated.
            switch (pxlFmt)
            {
                case PixelFormat.Mask8bpp:
                case PixelFormat.PArgbFloat:
                case PixelFormat.MaskFloat:
                    obj = SearchInCache (typeof(RawBitmap), cx, cy, pxlFmt); 

                    if (null == obj)
                    {
                        obj = new RawBitmap (cx, cy, pxlFmt);
                    }

                    // Ownership goes to the manager, so the surface is listed as locked and
                    // ReturnToPool can later move it to the free list.
                    imageLock = ConvertToImageLock(LockType.ReadWrite, (RawBitmap)obj, true);
                    break;

                case PixelFormat.PArgb32bpp:
                    obj = SearchInCache(typeof(Bitmap), cx, cy, pxlFmt);

                    if (null == obj)
                    {
                        obj = new Bitmap(cx, cy, System.Drawing.Imaging.PixelFormat.Format32bppPArgb);
					
                    }

                    imageLock = ConvertToImageLock(LockType.ReadWrite, (Bitmap)obj, true);
                    break;

                default:
                    throw new NotImplementedException("unimplemented pixel type");
            }

            return imageLock;
        }
    
        /// <summary>
        /// This is the is the same as /GetImageLock/, except it also fills the thing
        /// with the specified RGB color.
        /// </summary>
        /// <param name="cx"></param>
        /// <param name="cy"></param>
        /// <param name="pxlFmt"></param>
        /// <param name="color"></param>
        /// <returns></returns>
        public ImageLock GetFilledImageLock (int cx, int cy, PixelFormat pxlFmt, Color color)
        {
            ImageLock imageLock = GetImageLock(cx, cy, pxlFmt);
            // GetImageLock may hand back a reused surface that still holds earlier pixels, so this
            // is the call to use when the contents must start known.
            Composite.Fill (imageLock, color);
            return imageLock;
        }

        public ImageLock Clone(ImageLock imageLock)
        {
            return ImageLock.Clone(imageLock, this);
        }

        /// <summary>
        /// Receives the bare surface; anything not in the locked list, whether unowned or already
        /// returned, is ignored, so a second return adds no duplicate free entry.
        /// </summary>
        internal void ReturnToPool (Object obj)
        {
            lock (this)
            {
                int i = bitmapPoolLocked.IndexOf (obj);

                if (i >= 0)
                {
                    bitmapPoolLocked.RemoveAt (i);
                    // A new CachedItem starts with zero misses and goes to the end of the free
                    // list, where SearchInCache looks first.
                    bitmapPoolFree.Add (new CachedItem(obj));
                }
            }
        }

        /// <summary>
        /// The runtime runs this static constructor once, on first access to Instance, so exactly
        /// one ImageManager is ever built.
        /// </summary>
        private class StaticConstructor
        {
            static internal readonly ImageManager Instance;

            static StaticConstructor()
            {
                Instance = new ImageManager();
            }
        }
    }
}
