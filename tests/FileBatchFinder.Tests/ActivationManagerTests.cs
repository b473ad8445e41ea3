/*
 * Tests ActivationManager's trial counting, saved activation and expiry, the integrity check on
 * its config file, clearing activation, and verification timing. Most checks build a fresh manager
 * on the same path with NewManager, so they test what was written to disk and not only in-memory
 * state. The config lives under a cfg subfolder of the temporary folder.
 */
using FileBatchFinder.Services;
using Xunit;

namespace FileBatchFinder.Tests
{
    public class ActivationManagerTests : TempFolder
    {
        private const string TimeFormat = "yyyy-MM-dd HH:mm:ss";

        private ActivationManager NewManager() => new ActivationManager(PathOf("cfg/.fbf_cfg"));

        [Fact]
        public void TrialAllowsOneFileThenRefuses()
        {
            var manager = NewManager();

            // A fresh config allows a trial of exactly one file.
            Assert.Equal(Tuple.Create(true, "未激活，已修改 0 个文件，还可修改 1 个文件"), manager.CanUseTrial());
            Assert.Equal(1, manager.GetRemainingTrials());

            manager.IncrementTrialCount(1);

            // A new manager reading the same file sees the count of 1, so IncrementTrialCount
            // persisted it, and the trial is refused.
            Assert.Equal(Tuple.Create(false, "已修改 1 个文件（达到1个文件限制），请激活软件以继续使用"), NewManager().CanUseTrial());
            Assert.Equal(0, NewManager().GetRemainingTrials());
        }

        [Fact]
        public void SavedActivationHoldsUntilItsExpiry()
        {
            // The extra hour keeps the remaining time above 30 whole days while the test runs, so
            // 30 is the expected day count.
            string expire = DateTime.Now.AddDays(30).AddHours(1).ToString(TimeFormat);
            var manager = NewManager();

            Assert.True(manager.SaveActivation(expire, "mc"));

            var reloaded = NewManager();
            Assert.True(reloaded.IsActivated());
            Assert.Equal(expire, reloaded.GetExpireTime());
            Assert.Equal(30, reloaded.GetRemainingDays());
            Assert.Equal(Tuple.Create(true, "已激活，可无限制使用"), reloaded.CanUseTrial());

            // An expiry one minute in the past makes the same instance report not activated,
            // without reloading.
            manager.SaveActivation(DateTime.Now.AddMinutes(-1).ToString(TimeFormat), "mc");
            Assert.False(manager.IsActivated());
        }

        [Fact]
        public void ConfigWithWrongFingerprintIsNotActivated()
        {
            // The fingerprint field does not match the other fields, so the manager ignores the
            // whole activation and reports no expiry.
            Write("cfg/.fbf_cfg", "{\"activated\":true,\"expire_time\":\"永久有效\",\"machine_code\":\"mc\",\"_fp\":\"0123456789abcdef0123456789abcdef\"}");

            var manager = NewManager();

            Assert.False(manager.IsActivated());
            Assert.Null(manager.GetExpireTime());
        }

        [Fact]
        public void ClearActivationKeepsTheTrialCount()
        {
            var manager = NewManager();
            manager.IncrementTrialCount(1);
            manager.SaveActivation("永久有效", "mc", true);

            // Clearing activation must keep the trial count of 1 recorded earlier.
            Assert.True(manager.ClearActivation());

            Assert.False(manager.IsActivated());
            Assert.Equal(1, manager.GetTrialCount());
        }

        [Fact]
        public void UpdateVerificationTimeEndsNeedsVerificationAndKeepsActivation()
        {
            // A verification time far in the past makes verification due; after
            // UpdateVerificationTime a reloaded manager no longer needs it, and an existing
            // activation survives the update.
            Write("cfg/.fbf_cfg", "{\"last_verification_time\":\"2020-01-01 00:00:00\"}");
            var manager = NewManager();
            Assert.True(manager.NeedsVerification());

            Assert.True(manager.UpdateVerificationTime());
            Assert.False(NewManager().NeedsVerification());

            manager.SaveActivation("永久有效", "mc", true);
            Assert.True(manager.UpdateVerificationTime());
            Assert.True(NewManager().IsActivated());
        }
    }
}
