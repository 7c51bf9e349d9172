/*
 * A list of one-argument callbacks that does not keep their target objects alive. Each
 * subscription stores the method and a weak reference to its target, and entries whose target has
 * been collected are dropped after an Invoke. The list is locked only while it is copied or
 * changed. Callbacks run on a copy, so a callback can subscribe or unsubscribe during Invoke.
 */
using System;
using System.Collections.Generic;
using System.Reflection;

namespace WPFExtensionLibrary.General
{
    public class WeakReferanceDelegate<TArgs>
    {
        private class CallbackInfo
        {
            private WeakReference mWeakReference = null;
            private MethodInfo mCallback = null;

            /// <summary>
            /// For a lambda that captures locals, the target is a closure object that only the
            /// delegate refers to. Once the caller drops the delegate, that object can be collected
            /// and the subscription becomes invalid.
            /// </summary>
            public CallbackInfo(Action<TArgs> action)
            {
                mCallback = action.Method;

                if(action.Target != null)
                    mWeakReference = new WeakReference(action.Target);
                else
                    mWeakReference = null;
            }

            //  a static method has no target to lose
            public bool IsValid => mCallback != null && (mWeakReference == null ? mCallback.IsStatic : mWeakReference.IsAlive);

            public void Invoke(TArgs args)
            {
                if(IsValid)
                {
                    object target = mWeakReference?.Target;
                    // Calling through reflection wraps any exception from the callback in
                    // TargetInvocationException.
                    mCallback.Invoke(target, new object[] { args });
                }
            }

            public bool IsTheSame(CallbackInfo other)
            {
                // Compares the method and the current targets by reference. Two entries for the
                // same method whose targets are both gone compare equal.
                return mCallback == other.mCallback && mWeakReference?.Target == other.mWeakReference?.Target;
            }
        }

        private List<CallbackInfo> mCallbacks = new List<CallbackInfo>();

        public void Subscribe(Action<TArgs> action)
        {
            var cInfo = new CallbackInfo(action);

            if (cInfo.IsValid)
            {
                lock (mCallbacks)
                {
                    mCallbacks.Add(cInfo);
                }
            }
        }

        /// <summary>
        /// Removes every matching entry, so a callback that was subscribed twice is removed
        /// completely.
        /// </summary>
        public void Unsubscribe(Action<TArgs> action)
        {
            var cInfo = new CallbackInfo(action);
            CallbackInfo[] callbacks = null;

            lock (mCallbacks)
            {
                callbacks = mCallbacks.ToArray();
            }

            if (callbacks != null)
            {
                foreach (var cb in callbacks)
                {
                    if (cb.IsTheSame(cInfo))
                    {
                        lock (mCallbacks)
                        {
                            mCallbacks.Remove(cb);
                        }
                    }
                }
            }
        }

        public void Invoke(TArgs args)
        {
            CallbackInfo[] callbacks = null;

            lock (mCallbacks)
            {
                callbacks = mCallbacks.ToArray();
            }

            foreach (var cb in callbacks)
            {
                cb.Invoke(args);
            }

            // Entries are checked after all callbacks have run, so a target collected during the
            // calls is cleaned up in the same Invoke.
            foreach (var cb in callbacks)
            {
                if (!cb.IsValid)
                {
                    lock (mCallbacks)
                    {
                        mCallbacks.Remove(cb);
                    }
                }
            }
        }
    }
}
