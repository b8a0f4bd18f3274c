namespace Galsaria.Shell;

using System;
using System.Diagnostics;
using System.Net;
using Galsaria.Core;

/// <summary>Signs in through the browser: the sign-in page opens there and comes back to a loopback address.</summary>
internal sealed class SignIn
{
    /// <summary>
    /// How long the browser has to come back before the attempt gives up.
    /// </summary>
    private static readonly TimeSpan Wait = TimeSpan.FromMinutes(5);

    private readonly Account _account;
    /// <summary>
    /// Cancels the attempt still waiting when a newer one starts.
    /// </summary>
    private CancellationTokenSource? _current;

    public SignIn(Account account) => _account = account;

    /// <summary>Null when an attempt signed in, the words of why it did not otherwise. An attempt a newer one replaced says nothing.</summary>
    public event Action<string?>? Failed;

    public async Task Run()
    {
        var stop = new CancellationTokenSource();
        Interlocked.Exchange(ref _current, stop)?.Cancel();
        try
        {
            using var loopback = new LoopbackSignIn(
                $"<!doctype html><meta charset=\"utf-8\"><title>Galsaria</title><p>{WebUtility.HtmlEncode(ShellWords.Get("SignInDone"))}</p>");
            var (_, redirect) = loopback.Start();
            var attempt = _account.BeginSignIn(redirect);
            Process.Start(new ProcessStartInfo(attempt.Url.AbsoluteUri) { UseShellExecute = true });
            var callback = await loopback.WaitForCallback(attempt.State, Wait, stop.Token).ConfigureAwait(false);
            await _account.CompleteSignIn(attempt, callback).ConfigureAwait(false);
            Failed?.Invoke(null);
        }
        catch (Exception error)
        {
            if (!stop.IsCancellationRequested) Failed?.Invoke(ShellWords.Get(KeyFor(error)));
        }
    }

    private static string KeyFor(Exception error) => error switch
    {
        TimeoutException => "SignInTimedOut",
        System.Net.Http.HttpRequestException or System.IO.IOException => "SignInOffline",
        AccountException => "SignInRefused",
        _ => "SignInFailed",
    };
}
