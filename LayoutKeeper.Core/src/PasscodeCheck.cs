namespace LayoutKeeper.Core;

/// <summary>
/// The waiting around a wrong answer, and the email route back in. Kept off the screen so that
/// the rule can be tested without one: which tries cost a wait, how the wait grows, and that the
/// emailed code is used once, goes stale, and runs out of tries.
/// </summary>
public sealed class PasscodeCheck
{
    private readonly TimeProvider _clock;
    private DateTimeOffset _waitUntil;

    private PasscodeHash? _emailCode;
    private DateTimeOffset _emailCodeUntil;
    private int _emailTries;

    public PasscodeCheck(TimeProvider? clock = null)
    {
        // A test can pass its own clock to step past waits without sleeping.
        _clock = clock ?? TimeProvider.System;
        // MinValue means no wait has been set, so WaitLeft starts at zero.
        _waitUntil = DateTimeOffset.MinValue;
    }

    /// <summary>Wrong passcodes since the last right one.</summary>
    public int WrongTries { get; private set; }

    /// <summary>How much of the wait is left.</summary>
    public TimeSpan WaitLeft
    {
        get { var left = _waitUntil - _clock.GetUtcNow(); return left > TimeSpan.Zero ? left : TimeSpan.Zero; }
    }

    /// <summary>Whether an emailed code has been made and not yet used up.</summary>
    public bool EmailCodeSent => _emailCode is not null;

    /// <summary>A try at the passcode itself.</summary>
    public UnlockResult TryPasscode(string code, PasscodeHash? passcode)
    {
        // While waiting, a try is refused before the passcode is checked and does not count as
        // wrong.
        if (WaitLeft > TimeSpan.Zero) return UnlockResult.Waiting;

        // An empty entry, or no passcode set, always counts as wrong.
        if (passcode is not null && code.Length > 0 && Passcodes.Verify(code, passcode))
        {
            // Only the count is cleared; no wait is running, since a try during one never reaches
            // here.
            WrongTries = 0;
            return UnlockResult.Unlocked;
        }

        WrongTries++;
        // Each wrong try restarts the wait from now; the first four add nothing.
        _waitUntil = _clock.GetUtcNow() + PasscodeRecovery.WaitAfter(WrongTries);
        return UnlockResult.Wrong;
    }

    /// <summary>
    /// Sets a fresh email code in place of any unused one and returns it, to be sent.
    /// </summary>
    public string NewEmailCode()
    {
        string code = PasscodeRecovery.NewEmailCode();
        _emailCode = Passcodes.Hash(code);
        _emailCodeUntil = _clock.GetUtcNow() + PasscodeRecovery.EmailCodeLasts;
        // A new code also gives back all its tries.
        _emailTries = 0;
        return code;
    }

    /// <summary>A try with the recovery code, or with the code that came in an email.</summary>
    public UnlockResult TryRecovery(string code, PasscodeHash? recovery)
    {
        // The recovery code is tried first and is not limited by wait or tries.
        if (recovery is not null && Passcodes.VerifyRecovery(code, recovery))
        {
            Reset();
            return UnlockResult.Recovered;
        }

        string emailed = PasscodeRecovery.NormalizeEmailCode(code);
        // The code is ignored once stale, once out of tries, or when not six digits; none of these
        // costs a try.
        if (_emailCode is not null && emailed.Length == 6 && _clock.GetUtcNow() <= _emailCodeUntil && _emailTries < PasscodeRecovery.EmailCodeTries)
        {
            _emailTries++;
            if (Passcodes.Verify(emailed, _emailCode))
            {
                Reset();
                return UnlockResult.Recovered;
            }
            // After the fifth wrong try the code is dropped, so EmailCodeSent turns false and a
            // new one has to be asked for.
            if (_emailTries >= PasscodeRecovery.EmailCodeTries) _emailCode = null;
        }

        return UnlockResult.Wrong;
    }

    private void Reset()
    {
        WrongTries = 0;
        _waitUntil = DateTimeOffset.MinValue;
        // Clearing the email code makes it single-use.
        _emailCode = null;
    }
}
