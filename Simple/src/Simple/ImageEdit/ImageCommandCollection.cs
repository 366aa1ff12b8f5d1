/*
 * Strongly typed list of ImageCommand built on CollectionBase and marked serializable. Each member
 * forwards to the untyped inner List, so the indexer casts on read, Add returns the new item's
 * index, and Remove, IndexOf and Contains rely on the items' equality.
 */
using Atalasoft.Imaging.ImageProcessing;
using System;
using System.Collections;
using System.Collections.Generic;

namespace Simple.ImageEdit
{
    [Serializable]
    public class ImageCommandCollection : System.Collections.CollectionBase
    {
        public ImageCommandCollection() { }

        public ImageCommand this[int index]
        {
            get { return ((ImageCommand)List[index]); }
            set { List[index] = value; }
        }

        public int Add(ImageCommand value)
        {
            return (List.Add(value));
        }

        public int IndexOf(ImageCommand value)
        {
            return (List.IndexOf(value));
        }

        public void Insert(int index, ImageCommand value)
        {
            List.Insert(index, value);
        }

        public void Remove(ImageCommand value)
        {
            List.Remove(value);
        }

        public bool Contains(ImageCommand value)
        {
            return (List.Contains(value));
        }
        /// <summary>
        /// Copies through the ICollection interface so items land in array starting at index; the
        /// array needs room from that index on.
        /// </summary>
        public void CopyTo(ImageCommand[] array, int index)
        {
            ((ICollection)this).CopyTo(array, index);
        }
    }
}
