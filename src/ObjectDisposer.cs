/*
 * Collects disposables during one send and disposes them in insertion order at the end; Add
 * ignores null and returns its argument so calls can be inlined.
 */
using System;
using System.Collections.Generic;

namespace QuaraNo.Common.Mail
{
    public class ObjectDisposer : IDisposable
    {

        private List<IDisposable> objectToDispose = new List<IDisposable>();

        public T Add<T>(T o) where T : IDisposable
        {
            if (o == null)
                return o;
            objectToDispose.Add(o);
            return o;
        }

        public void Dispose()
        {
            if (objectToDispose == null || objectToDispose.Count == 0)
                return;
            foreach(var o in objectToDispose)
            {
                try
                {
                    o?.Dispose();
                }
                catch { }
            }
        }
    }
}
