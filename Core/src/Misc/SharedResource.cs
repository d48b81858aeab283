/*
 * Reference-counts leases on one shared object: the first Aquire runs OnLease, and disposing the
 * last outstanding handle runs OnRelease, both under a lock on the instance. For example, two
 * Aquire calls lease once, and disposing both handles releases once.
 */
using System;

namespace Core.Misc
{
	public class SharedResource<T> where T : class
	{
		readonly T Resource;
		readonly Action<T> OnLease;
		readonly Action<T> OnRelease;
		int ReferenceCount;

		public SharedResource(T resource, Action<T> OnLease, Action<T> OnRelease)
		{
			Resource = resource;
			this.OnLease = OnLease;
			this.OnRelease = OnRelease;
		}

		public IDisposable Aquire()
		{
			lock(this)
			{
				if(ReferenceCount == 0)
				{
					OnLease(Resource);
                }
				ReferenceCount++;
				return new DisposeHandle(this);
            }
		}

		void Release()
		{
			lock(this)
			{
				ReferenceCount--;

				if (ReferenceCount == 0)
				{
					OnRelease(Resource);
                }
            }
		}

		class DisposeHandle : IDisposable
		{
			private readonly SharedResource<T> Parent;
			bool Disposed = false;

			public DisposeHandle(SharedResource<T> parent)
			{
				Parent = parent;
			}

			public void Dispose()
			{
				// The flag makes a second Dispose of the same handle a no-op, so the count cannot
				// drop twice.
				if (!Disposed)
				{
					Parent.Release();
					Disposed = true;
				}
			}
		}
	}
}
