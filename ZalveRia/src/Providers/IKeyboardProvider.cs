/*
 * Reports key presses as string arguments through KeyDownEvent.
 */
using System;

namespace ZalveRia.Providers
{
    public interface IKeyboardProvider
    {
        event EventHandler<string> KeyDownEvent;
    }
}
