/*
 * Internal record message wrapping one captured UIPhoto, declared in a block-scoped namespace.
 */
using WelveRio.UIClasses;

namespace WelveRio.Messages
{
    record SinglePhotoCaptured(UIPhoto CapturedPhoto);
}
