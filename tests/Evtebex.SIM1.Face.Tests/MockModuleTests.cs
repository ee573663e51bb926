using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Evtebex.SIM1.Face.Commands;
using Evtebex.SIM1.Face.Models;
using Evtebex.SIM1.Face.Protocol;
using Xunit;

namespace Evtebex.SIM1.Face.Tests
{
    /// <summary>The SDK's commands, through FaceModuleCallbackAdapter on the mock module.</summary>
    public class MockModuleTests
    {
        private static byte[] SentPayload(FaceHost host) => host.Mock.LastSentBytes.Skip(5).SkipLast(1).ToArray();

        private static string UserList(FaceHost host) =>
            string.Join(", ", host.Call<List<FaceUserInfo>>(host.Face.GetAllUserInfos).Select(u => $"{u.UserId} {u.UserName}{(u.IsAdmin ? " admin" : "")}"));

        [Fact]
        public void Connect_WaitsForReadySinceOpen_ProbesStatus_AndFailsCallsAfterClose()
        {
            using var host = new FaceHost(openMock: false);
            host.Mock.ResponseDelayFrames = 1000;
            host.Call((ok, error) => host.Face.ConfigureTransport(host.Mock, ok, error));
            host.Call(host.Face.Open);
            Assert.Contains("100ms", host.Error((ok, error) => host.Face.WaitReady(100, ok, error)));
            host.Call(host.Face.Close);

            host.Mock.ResponseDelayFrames = 0;
            host.Call(host.Face.Open);
            host.Call((ok, error) => host.Face.WaitReady(2000, ok, error));
            Assert.Equal(FaceModuleStatus.Standby, host.Call<FaceModuleStatus>(host.Face.ProbeReadyByStatus));
            host.Call(host.Face.Shutdown);
            Assert.Equal(FaceCommandId.FaceReset, (FaceCommandId)host.Mock.LastSentBytes[2]);
            Assert.False(host.Mock.IsOpen);
            Assert.Contains("FaceCommandService", host.Error<string>(host.Face.GetVersion));
        }

        [Fact]
        public void ModuleBasics_AnswerFromTheModule()
        {
            using var host = new FaceHost();
            Assert.True(host.Call<FaceReply>(host.Face.Reset).Success);
            Assert.True(host.Call<FaceReply>(host.Face.FaceReset).Success);
            Assert.Equal(FaceModuleStatus.Standby, host.Call<FaceModuleStatus>(host.Face.GetStatus));
            Assert.Equal("MOCK-2.63", host.Call<string>(host.Face.GetVersion));
            Assert.Equal("M1MOCK01", host.Call<string>(host.Face.GetSn));
            Assert.True(host.Call<FaceReply>((ok, error) => host.Face.SetDemoMode(true, ok, error)).Success);
            Assert.Equal(new byte[] { 0xEF, 0xAA, 254, 0, 1, 1, 254 }, host.Mock.LastSentBytes);
            Assert.True(host.Call<FaceReply>(host.Face.UpgradeFirmware).Success);
        }

        [Fact]
        public void Verify_ReturnsTheRecognisedUser()
        {
            using var host = new FaceHost();
            FaceVerifyResult result = host.Call<FaceVerifyResult>((ok, error) => host.Face.Verify(5, ok, error, 10));
            Assert.Equal((true, 1, "MockUser", false, (byte)1), (result.Success, result.UserId, result.UserName, result.IsAdmin, result.UnlockStatus));
            Assert.Equal(new byte[] { 0, 5, 10 }, SentPayload(host));
        }

        [Fact]
        public void AutoVerify_StartsAndStops_PushedNotesReachTheManagerEvents_CloseStopsIt()
        {
            using var host = new FaceHost();
            var faceStates = new List<FaceFaceStateNote>();
            FaceAutoVerifyResult pushed = null;
            host.Manager.OnFaceState += faceStates.Add;
            host.Manager.OnAutoVerifyResult += result => pushed = result;

            FaceAutoVerifyControlResult started = host.Call<FaceAutoVerifyControlResult>((ok, error) => host.Face.StartAutoVerify(20, ok, error));
            Assert.True(started.Success && started.Enabled && host.Manager.IsAutoVerifyEnabled);
            Assert.Equal(FaceStateCode.Normal, Assert.Single(faceStates).State);

            var note = new List<byte> { (byte)FaceNoteId.AutoVerify, (byte)FaceResultCode.Success, 0, 2 };
            note.AddRange(FaceProtocolEncoding.FixedUserName("MockAdmin"));
            note.Add(1);
            host.Mock.PushIncomingPacket(1, note.ToArray());
            FaceHost.RunFramesUntil(() => pushed != null);
            Assert.Equal((true, 2, "MockAdmin", true), (pushed.Success, pushed.VerifyResult.UserId, pushed.VerifyResult.UserName, pushed.VerifyResult.IsAdmin));

            FaceAutoVerifyControlResult stopped = host.Call<FaceAutoVerifyControlResult>((ok, error) => host.Face.StopAutoVerify(20, ok, error));
            Assert.False(stopped.Enabled || host.Manager.IsAutoVerifyEnabled);
            Assert.True(host.Call<FaceReply>((ok, error) => host.Face.AutoVerify(true, 20, ok, error)).Success);
            Assert.True(host.Manager.IsAutoVerifyEnabled);

            host.Call(host.Face.Close);
            Assert.Equal(new byte[] { 0, 0 }, SentPayload(host));
            Assert.False(host.Manager.IsAutoVerifyEnabled);
        }

        [Fact]
        public void Enrollment_AddsUsersThatShowInTheListWithNameAndAdminFlag()
        {
            using var host = new FaceHost();
            FaceEnrollResult enrolled = host.Call<FaceEnrollResult>((ok, error) => host.Face.Enroll(false, "Alice", FaceDirection.Middle, 10, ok, error));
            host.Call<FaceEnrollResult>((ok, error) => host.Face.EnrollSingle(true, "Bob", 10, ok, error));
            host.Call<FaceEnrollResult>((ok, error) => host.Face.EnrollIntegrated(false, "Carol", FaceDirection.Left, 10, true, true, ok, error));
            Assert.Equal(new byte[] { 1, 0 }, SentPayload(host).Skip(35).Take(2));
            FaceEnrollResult snapped = host.Call<FaceEnrollResult>((ok, error) => host.Face.EnrollSnapFaceImage(true, "Dave", ok, error));

            Assert.Equal((true, 0, FaceDirection.Middle), (enrolled.Success, enrolled.UserId, enrolled.Direction));
            Assert.Equal((3, FaceDirection.Middle), (snapped.UserId, snapped.Direction));
            Assert.Equal("0 Alice, 1 Bob admin, 2 Carol, 3 Dave admin", UserList(host));
        }

        [Fact]
        public void Users_AreListedReadAndDeleted()
        {
            using var host = new FaceHost();
            host.Call<FaceEnrollResult>((ok, error) => host.Face.Enroll(true, "Alice", FaceDirection.Middle, 10, ok, error));
            host.Call<FaceEnrollResult>((ok, error) => host.Face.Enroll(false, "Bob", FaceDirection.Middle, 10, ok, error));

            FaceUserInfo info = host.Call<FaceUserInfo>((ok, error) => host.Face.GetUserInfo(0, ok, error));
            Assert.Equal((0, "Alice", true), (info.UserId, info.UserName, info.IsAdmin));
            Assert.Equal(new[] { 0, 1 }, host.Call<List<int>>(host.Face.GetAllUserIds));
            Assert.Equal(new[] { 0, 1 }, host.Call<List<int>>(host.Face.GetAllUserIds2));
            Assert.Equal(new[] { "Alice", "Bob" }, host.Call<List<FaceUserInfo>>(host.Face.GetAllUserInfos2).Select(u => u.UserName));

            host.Call<FaceReply>((ok, error) => host.Face.DeleteUser(0, ok, error));
            Assert.Equal(new[] { 1 }, host.Call<List<int>>(host.Face.GetAllUserIds));
            host.Call<FaceReply>(host.Face.DeleteAll);
            Assert.Empty(host.Call<List<int>>(host.Face.GetAllUserIds2));
        }

        [Fact]
        public void ScanQrCode_ReturnsTheCode_AndItsNoteReachesTheManager()
        {
            using var host = new FaceHost();
            var notes = new List<FaceNoteId>();
            host.Manager.OnNoteReceived += note => notes.Add(note.Nid);
            Assert.Equal("MOCK-QR-CODE", host.Call<string>((ok, error) => host.Face.ScanQrCode(5, ok, error)));
            Assert.Contains(FaceNoteId.QrData, notes);
        }

        [Fact]
        public async Task Snapshots_ArriveAsBytesUserIdAndTexture()
        {
            using var host = new FaceHost();
            FaceImageResult image = host.Call<FaceImageResult>(host.Face.SnapUploadImage);
            Assert.Equal((72, 1, 1), (image.Bytes.Length, image.Texture.width, image.Texture.height));
            Task<FaceImageResult> early = FaceHost.StartInGameContext(host.Manager.Images.SnapUploadImageAsync);
            for (int i = 0; i < 2; i++)
                host.Mock.Tick();
            FaceHost.RunFramesUntil(() => early.IsCompleted);
            Assert.Equal(image.Bytes, (await early).Bytes);

            FaceImageResult face = host.Call<FaceImageResult>(host.Face.SnapUploadFaceImage);
            Assert.Equal((1, 72), (face.UserId, face.Bytes.Length));

            FaceImageResult large = host.Call<FaceImageResult>((ok, error) => host.Face.SnapUploadLargeImage(ImageDpi.Dpi600x800, ok, error));
            Assert.Equal(new byte[] { 1 }, SentPayload(host));
            Assert.Equal(image.Bytes, large.Bytes);
            Assert.NotNull(large.Texture);
        }

        [Fact]
        public void EnrollWithPhoto_UploadsInChunks_ReportsProgress_AndAddsOneUser()
        {
            using var host = new FaceHost();
            var progress = new List<(int, int)>();
            FaceEnrollResult photo = host.Call<FaceEnrollResult>((ok, error) =>
                host.Face.EnrollWithPhoto(new byte[500], BioType.NormalPhoto, "Erin", true, ok, error, (sent, total) => progress.Add((sent, total))));
            FaceHost.RunFramesUntil(() => progress.Count == 3);
            Assert.Equal(new[] { (246, 500), (492, 500), (500, 500) }, progress);

            FaceEnrollResult withId = host.Call<FaceEnrollResult>((ok, error) =>
                host.Face.EnrollWithPhotoAndId(7, new byte[300], BioType.NormalPhoto, "Frank", false, ok, error));
            Assert.Equal((0, 7), (photo.UserId, withId.UserId));
            Assert.Equal("0 Erin, 7 Frank", UserList(host));
        }

        [Fact]
        public async Task FeatureTemplates_AreReadAndWrittenAsANewUser()
        {
            using var host = new FaceHost();
            byte[] template = host.Call<byte[]>((ok, error) => host.Face.ReadFeature(1, FeatureType.ColorFace, ok, error));
            Assert.Equal(Enumerable.Range(0, 512).Select(i => (byte)i), template);
            // The reply and its three data packets in one read, before the awaiting code resumes.
            Task<byte[]> read = FaceHost.StartInGameContext(() => host.Manager.Features.ReadFeatureAsync(1, FeatureType.ColorFace));
            for (int i = 0; i < 4; i++)
                host.Mock.Tick();
            FaceHost.RunFramesUntil(() => read.IsCompleted);
            Assert.Equal(template, await read);

            FaceEnrollResult written = host.Call<FaceEnrollResult>((ok, error) =>
                host.Face.WriteFeature(new byte[600], FeatureType.ColorFace, "Gina", ok, error));
            Assert.True(written.Success);
            Assert.Equal($"{written.UserId} Gina", UserList(host));
        }

        [Fact]
        public void CameraSettings_AreReadAndSet()
        {
            using var host = new FaceHost();
            UsbUvcParameters read = host.Call<UsbUvcParameters>(host.Face.ReadUsbUvcParameters);
            Assert.Equal((0x20, 8, 0x50, false), (read.UsbType, read.BitrateMbps, read.MjpgQuality, read.Mirror));

            var parameters = new UsbUvcParameters { UsbType = 1, BitrateMbps = 4, MjpgQuality = 90, Mirror = true, Rotate180 = true };
            host.Call<FaceReply>((ok, error) => host.Face.SetUsbUvcParameters(parameters, ok, error));
            Assert.Equal(new byte[] { 1, 4, 90, 3 }, SentPayload(host));
            host.Call<FaceReply>((ok, error) => host.Face.SetFaceLocationDisplay(true, ok, error));
            Assert.Equal(new byte[] { 181, 1 }, new[] { host.Mock.LastSentBytes[2], SentPayload(host)[0] });
            host.Call<FaceReply>((ok, error) => host.Face.SetRgbLevel(3, ok, error));
            host.Call<FaceReply>((ok, error) => host.Face.SetDuplicateCheck(false, ok, error));
            Assert.Equal(new byte[] { 1 }, SentPayload(host));
            Assert.True(host.Call<bool>(host.Face.ReadDuplicateCheck));
        }

        [Fact]
        public void Encryption_SendsSixteenByteKeysAndSeed_RejectsOtherLengths_AndTogglesTheCrypto()
        {
            using var host = new FaceHost();
            byte[] key = Enumerable.Range(1, 16).Select(i => (byte)i).ToArray();
            host.Call<FaceReply>((ok, error) => host.Face.SetReleaseEncryptionKey(key, ok, error));
            host.Call<FaceReply>((ok, error) => host.Face.SetDebugEncryptionKey(key, ok, error));
            Assert.Equal(key, SentPayload(host));
            Assert.Contains("16 bytes", host.Error<FaceReply>((ok, error) => host.Face.SetReleaseEncryptionKey(new byte[3], ok, error)));
            host.Call<FaceReply>((ok, error) => host.Face.InitEncryption(new byte[] { 9, 8, 7, 6 }, 1, ok, error));
            Assert.Equal(new byte[] { 9, 8, 7, 6, 1 }, SentPayload(host));

            host.Call((ok, error) => host.Face.EnableEncryption(new NoCrypto(), ok, error));
            Assert.True(host.Manager.Encryption.IsEncryptionEnabled);
            host.Call(host.Face.DisableEncryption);
            Assert.False(host.Manager.Encryption.IsEncryptionEnabled);
        }

        [Fact]
        public void StopFaceOperation_CancelsTheRunningCommand_AndResetsTheFace()
        {
            using var host = new FaceHost();
            string verifyError = null;
            host.Face.Verify(5, result => verifyError = "completed", error => verifyError = error);
            host.Call(host.Face.StopFaceOperation);
            FaceHost.RunFramesUntil(() => verifyError != null);
            Assert.Contains("canceled", verifyError);
            Assert.Equal("MOCK-2.63", host.Call<string>(host.Face.GetVersion));
        }

        [Fact]
        public void SendRawBytes_ReachesTheTransport()
        {
            using var host = new FaceHost();
            byte[] packet = FacePacketBuilder.Build(FaceCommandId.GetSn);
            host.Call((ok, error) => host.Face.SendRawBytes(packet, ok, error));
            Assert.Equal(packet, host.Mock.LastSentBytes);
        }

        private sealed class NoCrypto : IFaceModuleCrypto
        {
            public byte[] Encrypt(byte[] plainBytes) => plainBytes;
            public byte[] Decrypt(byte[] encryptedBytes) => encryptedBytes;
            public byte[] GenerateSessionKey(byte[] seed4, byte[] encKey16) => encKey16;
        }
    }
}
