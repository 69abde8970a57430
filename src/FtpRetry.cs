using System;

namespace Valmebex.Communications.FTP
{
    /// <summary>
    /// Retry an operation to improve connection.
    /// </summary>
    class FtpRetry
    {
        /// <summary>
        /// Any methods that returns bool information can be used to retry.
        /// </summary>
        internal delegate bool RetryMethod(params string[] parameters);
        /// <summary>
        /// Any methods that returns bool information can be used to retry.
        /// </summary>
        internal delegate bool RetryObjectMethod(params object[] parameters);
        /// <summary>
        /// Any methods that returns bool information can be used to retry.
        /// </summary>
        internal delegate bool RetryDataMethod(out object data, params string[] parameters);

        /// <summary>
        /// Amount of attempts until returning false
        /// </summary>
        private int m_intRetries;

        /// <summary>
        /// Sets the amount of retries to attempt.
        /// </summary>
        /// <param name="a_intRetries">Amount to retry.</param>
        /// <returns></returns>
        internal static FtpRetry Times(int a_intRetries)
        {
            // A count of zero or less means the method is never called.
            return new FtpRetry() { m_intRetries = a_intRetries };
        }

        /// <summary>
        /// Do an action and retry if failed.
        /// </summary>
        /// <param name="method">Method that can be called more than once.</param>
        /// <param name="parameters">Method arguments.</param>
        /// <returns></returns>
        internal bool Do(RetryMethod method, params string[] parameters)
        {
            // Starts as true so that with zero retries the method reports success without running
            // anything.
            bool isconnected = true;
            for (int i = 0; i < m_intRetries; i++)
                if (isconnected = method(parameters))
                    break;

            return isconnected;
        }

        /// <summary>
        /// Do an action and retry if failed.
        /// </summary>
        /// <param name="method"></param>
        /// <param name="parameters"></param>
        /// <returns></returns>
        internal bool Do(RetryObjectMethod method, params object[] parameters)
        {
            // Same rule as the string overload: zero retries returns true without calling the
            // method.
            bool isconnected = true;
            for (int i = 0; i < m_intRetries; i++)
                if (isconnected = method(parameters))
                    break;

            return isconnected;
        }

        /// <summary>
        /// Do an action and retry if failed.
        /// </summary>
        /// <param name="method"></param>
        /// <param name="parameters"></param>
        /// <returns></returns>
        internal bool Do(RetryDataMethod method, out object data, params string[] parameters)
        {
            // Gets an assignment here because the out parameter must be set even when the loop
            // never runs.
            data = new object();
            bool isconnected = true;

            for (int i = 0; i < m_intRetries; i++)
                if (isconnected = method(out data, parameters))
                    break;

            return isconnected;
        }

        /// <summary>
        /// Do an action and retry if failed.
        /// </summary>
        /// <param name="func"></param>
        /// <param name="parameters"></param>
        /// <returns></returns>
        internal bool Do(Delegate func, params object[] parameters)
        {
            // Unlike the typed overloads, this one returns false when no attempt is made, and any
            // result that is not a boolean true counts as a failure.
            for (int i = 0; i < m_intRetries; i++)
            {
                // Exceptions from the invoked delegate propagate wrapped in a
                // TargetInvocationException and end the retries.
                object result = func.DynamicInvoke(parameters);
                if (result is bool && (bool)result)
                    return true;
            }

            return false;
        }

        /// <summary>
        /// Do an action and retry if failed.
        /// </summary>
        /// <typeparam name="T"></typeparam>
        /// <param name="func"></param>
        /// <param name="arg"></param>
        /// <returns></returns>
        internal bool Do<T>(Predicate<T> func, T arg)
        {
            // Zero retries returns false here as well, which differs from the first three
            // overloads.
            for (int i = 0; i < m_intRetries; i++)
                if (func(arg))
                    return true;
            return false;
        }
    }
}
