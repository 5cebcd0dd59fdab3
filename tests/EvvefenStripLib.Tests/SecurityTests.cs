/*
 * Checks the library's security pieces one at a time: TOTP codes against a fixed clock, the
 * master-password strength check, a trial licence kept in an in-memory registry under a MAC, and
 * ML-KEM encapsulation with ML signatures for dead-drop sharing. Each test builds its own objects,
 * so the tests share no state.
 */
using System;
using System.Linq;
using System.Text;
using Evvefen.StripLib.Licensing;
using Evvefen.StripLib.Model;
using Evvefen.StripLib.Model.Passwords;
using Evvefen.StripLib.Services;
using Evvefen.StripLib.Sync.CodebookCloud;
using Evvefen.StripLib.Sync.CodebookCloud.DeadDrop;
using Evvefen.StripLib.Sync.CodebookCloud.DeadDrop.Model;
using Xunit;

namespace Evvefen.StripLib.Tests
{
    public class SecurityTests
    {
        /// <summary>
        /// The overridden value is the 30-second time step, so 1 covers seconds 30 to 59 and
        /// Generate gives the same code on every run.
        /// </summary>
        private class FixedTotpClock : TotpClock
        {
            public override long GetCurrentValue() => 1; // 59 seconds after the epoch
        }

        [Fact]
        public void TotpGivesTheRfcCodeFromASecretAndFromAnOtpauthUri()
        {
            // RFC 6238 SHA-1 vector: secret "12345678901234567890", T = 59 s -> 94287082.
            const string secret = "GEZDGNBVGY3TQOJQGEZDGNBVGY3TQOJQ";

            // Only the last six digits of the eight-digit reference 94287082 are expected, so
            // Generate yields six-digit codes.
            Assert.Equal("287082", new Totp(secret, new FixedTotpClock()).Generate());
            // The otpauth URI gives the same code, so the secret query parameter is taken out of
            // the URI before decoding.
            Assert.Equal("287082", new Totp("otpauth://totp/me?secret=" + secret + "&issuer=x", new FixedTotpClock()).Generate());
            // A secret that is not Base32 yields an empty code instead of throwing, and
            // ValidateSecret rejects the same text.
            Assert.Equal(string.Empty, new Totp("not base32!", new FixedTotpClock()).Generate());
            Assert.False(Totp.ValidateSecret("not base32!"));
        }

        [Fact]
        public void WeakMasterPasswordGetsWarningsAndAStrongOneNone()
        {
            var check = new PasswordStrengthCheck();

            // A plain dictionary word scores at most 1, and its warning lists the word after an
            // asterisk.
            var weak = check.TestPasswordForWarnings("password");
            Assert.True(weak.AdjustedPasswordScore <= 1);
            Assert.Contains("* password", weak.WarningText.Cast<string>());

            // An all-digit password is flagged through its own property and gets the resource
            // warning text.
            var numbers = check.TestPasswordForWarnings("12345678");
            Assert.True(numbers.PasswordIsAllNumeric);
            Assert.Contains(Properties.Resources.AllNumbersCouldBeEasilyGuessed, numbers.WarningText);

            var strong = check.TestPasswordForWarnings("vN7#qLx2$Wm9!tRb4&Kp");
            Assert.True(strong.AdjustedPasswordScore >= 4);
            Assert.Empty(strong.WarningText);
        }

        [Fact]
        public void TrialRunsFourteenDaysBehindTheLicenceCheck()
        {
            var registry = new MemoryRegistry();
            var clock = new TestClock();
            // The licence loader always throws, so the status depends only on the trial record in
            // the registry.
            var service = new LicenseService(() => throw new InvalidOperationException("no licence installed"), registry, clock);

            // With no trial record yet, the state is TrialInvalid rather than a running trial.
            Assert.Equal(LicenseState.TrialInvalid, service.GetStatus().State);

            service.BeginTrial(clock.Now);
            var started = service.GetStatus();
            Assert.Equal(LicenseState.TrialValid, started.State);
            Assert.Equal(14, started.DaysRemaining);

            // 15.5 days is past the 14-day window, so the state turns to TrialExpired.
            clock.Now = clock.Now.AddDays(15.5);
            Assert.Equal(LicenseState.TrialExpired, service.GetStatus().State);

            // A trial date edited without its MAC is refused.
            service.BeginTrial(clock.Now);
            // The stored value is Base64 of UTF-8 text with a date: field in the current culture;
            // the test moves that date 30 days ahead and writes it back while leaving the MAC as
            // it was.
            var forged = Encoding.UTF8.GetString(Convert.FromBase64String(registry.GetValue(LicenseService.TrialStatusStorageKey, "")));
            forged = forged.Replace("date:" + clock.Now.ToString(System.Globalization.CultureInfo.CurrentCulture), "date:" + clock.Now.AddDays(30).ToString(System.Globalization.CultureInfo.CurrentCulture));
            registry.SetValue(LicenseService.TrialStatusStorageKey, Convert.ToBase64String(Encoding.UTF8.GetBytes(forged)));
            Assert.Equal(LicenseState.TrialInvalid, service.GetStatus().State);

            // A signed-message block carrying no valid signature is rejected.
            Assert.False(service.ValidateLicense("-----BEGIN SIGNED MESSAGE-----\nname=me\n-----END SIGNED MESSAGE-----"));
        }

        [Fact]
        public void DeadDropKeysEncapsulateAndSignAndATamperedMessageIsRefused()
        {
            var keyPair = new MLKemKeyFactory().Create(new User { UserId = "a", Name = "A" });
            var publicKey = new PublicKey { PublicKeyText = keyPair.public_key };
            var crypt = new MLCryptService();

            // Encapsulating with the public key and decapsulating with the private key must give
            // the same shared secret.
            var sent = crypt.Encapsulate(publicKey.GetMlKemPublicKey());
            var received = crypt.Decapsulate(sent.Value.Encapsulation, keyPair.GetMlKemPrivateKey());
            Assert.Equal(sent.Value.Secret, received.Value);

            var signatures = new MLSignatureService();
            var message = Encoding.UTF8.GetBytes("shared entry");
            var signature = signatures.Sign(keyPair, message).Value;
            Assert.True(signatures.Verify(message, signature, publicKey).Value);
            // Changing the case of one letter makes Verify return false rather than an error.
            Assert.False(signatures.Verify(Encoding.UTF8.GetBytes("shared entrY"), signature, publicKey).Value);
        }
    }
}
