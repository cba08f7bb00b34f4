/*
 * Declares one asynchronous method that takes an IEvent and completes with a Boolean result.
 */
using System;
using System.Threading.Tasks;


namespace QuameDor
{
    public interface IDispatch
    {
        Task<Boolean> DispatchEvent(IEvent e);
    }
}
