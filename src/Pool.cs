using System.Collections.Generic;
using System.Linq;
using AMPS.Client.Exceptions;

namespace AMPS.Client
{
	/// <summary>
	/// Thread-safe free list of reusable instances; it never shrinks and returned instances are not
	/// reset.
	/// </summary>
	public class Pool<T> where T : new()
	{
		private int _initialSize;
		private Queue<T> _freePool = new Queue<T>();
				
	
		// Construct a pool
		public Pool(int initialSize)
	    {
	    	// A size below 1 would make grow add nothing and get would then fail on an empty
	    	// queue.
	    	if (initialSize < 1) {
	    		initialSize = 1;
			}
	    	_initialSize = initialSize;
	    	grow();
	    }
	
		// grow the pool by the initial size for this pool
		private void grow()
	    {
		    for (int i = 0; i < _initialSize; i++)
		    {
			    _freePool.Enqueue(new T());
		    }
	    }
	
		/********************************************************************************/
		/**
		 * Get a free message from the pool and return it. This instance
		 * should be returned to the pool when it is finished being used
		 * by calling @link #returnToPool().
		 */
		public T get() {
			lock (_freePool) {
		    	// allocate a pool from the free pool
				if (_freePool.Count < 1) {
					// When empty, the pool grows by the initial size again rather than allocating
					// one item.
					grow();
				}
		    	return _freePool.Dequeue();
			}
	    }
	
		/********************************************************************************/
		/**
		 * Return a message to the pool. The instance should no longer be
		 * used after this is called.
		 */
		public void returnToPool(T theInstance)
		{
			lock (_freePool) {
				_freePool.Enqueue(theInstance);
			}
		}
	}
}
