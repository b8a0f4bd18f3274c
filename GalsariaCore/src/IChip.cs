/*
 * Controls a shown chip: finish it, dismiss it, offer or withdraw stop.
 */
using System;

namespace Galsaria.Core;
public interface IChip
{
    void Finish(ChipState state);

    void Dismiss();

    void OfferStop(Action onStop);

    void WithdrawStop();
}
