/*
 * Turns the face module manager's synchronous and Task-based operations into callback calls that
 * never throw to the caller, apart from the constructor's null check. Each public method wraps one
 * manager call in a lambda and passes it to RunAction, RunTask or RunTaskWithResult. Those helpers
 * run the call, catch any exception, and queue either the success callback (with the result, where
 * there is one) or the error callback (with the exception message) on
 * FaceModuleMainThreadDispatcher. The constructor calls EnsureExists before any operation can
 * post. Progress callbacks for photo and feature uploads go through WrapProgress, so each progress
 * report is queued on the dispatcher as well.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using Evtebex.SIM1.Face.Commands;
using Evtebex.SIM1.Face.Models;
using Evtebex.SIM1.Face.Protocol;
using Evtebex.SIM1.Face.Transport;

namespace Evtebex.SIM1.Face.Core
{
    /// <summary>
    /// 给动态语言包装层使用的回调式适配器。
    /// 调用方不需要理解 async/Task，也不需要处理底层异常。
    /// 成功和失败回调会统一封送回 Unity 主线程。
    /// </summary>
    public sealed class FaceModuleCallbackAdapter
    {
        /// <summary>
        /// Every operation delegates to this manager. The constructor guarantees it is non-null, so
        /// no method checks it again.
        /// </summary>
        private readonly FaceModuleManager faceManager;

        public FaceModuleCallbackAdapter(FaceModuleManager manager)
        {
            // A null manager throws right away. This is the only failure not turned into an error
            // callback.
            faceManager = manager ?? throw new ArgumentNullException(nameof(manager));
            // EnsureExists is called at construction time, so the dispatcher is set up before the
            // first PostSuccess, PostResult or PostError call.
            FaceModuleMainThreadDispatcher.EnsureExists();
        }

        public void ConfigureTransport(IFaceModuleTransport transport, Action success, Action<string> error)
        {
            // Runs synchronously through RunAction. Any exception thrown while configuring is
            // reported through the error callback instead of being thrown.
            RunAction(() => faceManager.ConfigureTransport(transport), success, error);
        }

        public void Configure(bool useMockInEditor, string portName, int baudRate, Action success, Action<string> error)
        {
            RunAction(() => faceManager.Configure(useMockInEditor, portName, baudRate), success, error);
        }

        public void Open(Action success, Action<string> error)
        {
            // Open is passed as a method group because it takes no arguments and matches Action
            // directly.
            RunAction(faceManager.Open, success, error);
        }

        public void Close(Action success, Action<string> error)
        {
            // RunTask is async void, so Close returns as soon as the close starts. Completion is
            // signalled only by the success or error callback.
            RunTask(faceManager.CloseAsync, success, error);
        }

        public void Shutdown(Action success, Action<string> error)
        {
            RunTask(faceManager.ShutdownAsync, success, error);
        }

        public void StopFaceOperation(Action success, Action<string> error)
        {
            RunTask(faceManager.StopFaceOperationAsync, success, error);
        }

        public void SendRawBytes(byte[] bytes, Action success, Action<string> error)
        {
            RunAction(() => faceManager.SendRawBytes(bytes), success, error);
        }

        public void WaitReady(int timeoutMs, Action success, Action<string> error)
        {
            // WaitReady has no result. Any exception the wait raises, including one caused by the
            // timeout, reaches the caller only as its message string.
            RunTask(() => faceManager.WaitReadyAsync(timeoutMs), success, error);
        }

        public void ProbeReadyByStatus(Action<FaceModuleStatus> success, Action<string> error)
        {
            RunTaskWithResult(() => faceManager.ProbeReadyByStatusAsync(), success, error);
        }

        public void Reset(Action<FaceReply> success, Action<string> error)
        {
            RunTaskWithResult(() => faceManager.Basic.ResetAsync(), success, error);
        }

        public void FaceReset(Action<FaceReply> success, Action<string> error)
        {
            RunTaskWithResult(() => faceManager.Basic.FaceResetAsync(), success, error);
        }

        public void GetStatus(Action<FaceModuleStatus> success, Action<string> error)
        {
            RunTaskWithResult(() => faceManager.Basic.GetStatusAsync(), success, error);
        }

        public void GetVersion(Action<string> success, Action<string> error)
        {
            RunTaskWithResult(() => faceManager.Basic.GetVersionAsync(), success, error);
        }

        public void GetSn(Action<string> success, Action<string> error)
        {
            RunTaskWithResult(() => faceManager.Basic.GetSnAsync(), success, error);
        }

        public void SetDemoMode(bool enable, Action<FaceReply> success, Action<string> error)
        {
            RunTaskWithResult(() => faceManager.Basic.SetDemoModeAsync(enable), success, error);
        }

        public void UpgradeFirmware(Action<FaceReply> success, Action<string> error)
        {
            RunTaskWithResult(() => faceManager.Basic.UpgradeFirmwareAsync(), success, error);
        }

        /// <summary>
        /// maxRecognitionTimes comes after the callbacks because it is optional, and it defaults to
        /// 30. Both byte values are passed unchanged to VerifyAsync.
        /// </summary>
        public void Verify(byte timeout, Action<FaceVerifyResult> success, Action<string> error, byte maxRecognitionTimes = 30)
        {
            RunTaskWithResult(() => faceManager.Verify.VerifyAsync(timeout, maxRecognitionTimes), success, error);
        }

        public void AutoVerify(bool enable, byte timeout, Action<FaceReply> success, Action<string> error)
        {
            // This is the boolean form of StartAutoVerify and StopAutoVerify. It reports a
            // FaceReply built by SetAutoVerifyAsync, not the full control result.
            RunTaskWithResult(() => SetAutoVerifyAsync(enable, timeout), success, error);
        }

        public void StartAutoVerify(byte timeout, Action<FaceAutoVerifyControlResult> success, Action<string> error)
        {
            // Unlike AutoVerify, this passes the complete FaceAutoVerifyControlResult to success.
            RunTaskWithResult(() => faceManager.StartAutoVerifyAsync(timeout), success, error);
        }

        public void StopAutoVerify(byte timeout, Action<FaceAutoVerifyControlResult> success, Action<string> error)
        {
            RunTaskWithResult(() => faceManager.StopAutoVerifyAsync(timeout), success, error);
        }

        /// <summary>
        /// Picks the start or stop call from the enable flag. For example, enable=false with
        /// timeout 5 awaits StopAutoVerifyAsync(5). The control result is then reduced to a
        /// FaceReply that keeps only ResultCode. Mid is always FaceCommandId.Verify, whichever
        /// direction ran, so callers cannot tell start from stop by the reply.
        /// </summary>
        private async Task<FaceReply> SetAutoVerifyAsync(bool enable, byte timeout)
        {
            FaceAutoVerifyControlResult result = enable
                ? await faceManager.StartAutoVerifyAsync(timeout)
                : await faceManager.StopAutoVerifyAsync(timeout);
            return new FaceReply
            {
                Mid = FaceCommandId.Verify,
                ResultCode = result.ResultCode
            };
        }

        public void Enroll(bool admin, string userName, FaceDirection direction, byte timeout, Action<FaceEnrollResult> success, Action<string> error)
        {
            RunTaskWithResult(() => faceManager.Enrollment.EnrollAsync(admin, userName, direction, timeout), success, error);
        }

        public void EnrollSingle(bool admin, string userName, byte timeout, Action<FaceEnrollResult> success, Action<string> error)
        {
            RunTaskWithResult(() => faceManager.Enrollment.EnrollSingleAsync(admin, userName, timeout), success, error);
        }

        public void EnrollIntegrated(bool admin, string userName, FaceDirection direction, byte timeout, bool singleFrame, bool duplicateCheck, Action<FaceEnrollResult> success, Action<string> error)
        {
            RunTaskWithResult(() => faceManager.Enrollment.EnrollIntegratedAsync(admin, userName, direction, timeout, singleFrame, duplicateCheck), success, error);
        }

        public void EnrollSnapFaceImage(bool admin, string userName, Action<FaceEnrollResult> success, Action<string> error)
        {
            RunTaskWithResult(() => faceManager.Enrollment.EnrollSnapFaceImageAsync(admin, userName), success, error);
        }

        public void DeleteUser(int userId, Action<FaceReply> success, Action<string> error)
        {
            RunTaskWithResult(() => faceManager.Users.DeleteUserAsync(userId), success, error);
        }

        public void DeleteAll(Action<FaceReply> success, Action<string> error)
        {
            RunTaskWithResult(() => faceManager.Users.DeleteAllAsync(), success, error);
        }

        public void GetUserInfo(int userId, Action<FaceUserInfo> success, Action<string> error)
        {
            RunTaskWithResult(() => faceManager.Users.GetUserInfoAsync(userId), success, error);
        }

        public void GetAllUserIds(Action<List<int>> success, Action<string> error)
        {
            // GetAllUserIds and GetAllUserIds2 differ only in which manager method they call. The
            // list is handed to success as returned.
            RunTaskWithResult(() => faceManager.Users.GetAllUserIdsAsync(), success, error);
        }

        public void GetAllUserIds2(Action<List<int>> success, Action<string> error)
        {
            RunTaskWithResult(() => faceManager.Users.GetAllUserIds2Async(), success, error);
        }

        public void GetAllUserInfos(Action<List<FaceUserInfo>> success, Action<string> error)
        {
            // As with the id lists, the two GetAllUserInfos variants map to separate manager
            // methods with the same result type.
            RunTaskWithResult(() => faceManager.Users.GetAllUserInfosAsync(), success, error);
        }

        public void GetAllUserInfos2(Action<List<FaceUserInfo>> success, Action<string> error)
        {
            RunTaskWithResult(() => faceManager.Users.GetAllUserInfos2Async(), success, error);
        }

        public void ScanQrCode(byte timeout, Action<string> success, Action<string> error)
        {
            RunTaskWithResult(() => faceManager.QrCode.ScanQrCodeAsync(timeout), success, error);
        }

        public void SnapUploadImage(Action<FaceImageResult> success, Action<string> error)
        {
            RunTaskWithResult(() => faceManager.Images.SnapUploadImageAsync(), success, error);
        }

        public void SnapUploadFaceImage(Action<FaceImageResult> success, Action<string> error)
        {
            RunTaskWithResult(() => faceManager.Images.SnapUploadFaceImageAsync(), success, error);
        }

        public void SnapUploadLargeImage(ImageDpi dpi, Action<FaceImageResult> success, Action<string> error)
        {
            RunTaskWithResult(() => faceManager.Images.SnapUploadLargeImageAsync(dpi), success, error);
        }

        public void EnrollWithPhoto(byte[] photoBytes, BioType type, string userName, bool duplicateCheck, Action<FaceEnrollResult> success, Action<string> error, Action<int, int> progress = null)
        {
            // A null progress argument becomes a null progress delegate for the manager. Otherwise
            // each report is queued on the dispatcher by WrapProgress, not run on the thread doing
            // the upload.
            RunTaskWithResult(() => faceManager.Images.EnrollWithPhotoAsync(photoBytes, type, userName, duplicateCheck, WrapProgress(progress)), success, error);
        }

        public void EnrollWithPhotoAndId(int userId, byte[] photoBytes, BioType type, string userName, bool duplicateCheck, Action<FaceEnrollResult> success, Action<string> error, Action<int, int> progress = null)
        {
            // Same as EnrollWithPhoto, except the caller supplies the user id.
            RunTaskWithResult(() => faceManager.Images.EnrollWithPhotoAndIdAsync(userId, photoBytes, type, userName, duplicateCheck, WrapProgress(progress)), success, error);
        }

        public void ReadFeature(int userId, FeatureType type, Action<byte[]> success, Action<string> error)
        {
            RunTaskWithResult(() => faceManager.Features.ReadFeatureAsync(userId, type), success, error);
        }

        public void WriteFeature(byte[] featureBytes, FeatureType type, string userName, Action<FaceEnrollResult> success, Action<string> error, Action<int, int> progress = null)
        {
            // The feature bytes go to the manager unchanged. Progress is wrapped the same way as
            // for photo enrollment.
            RunTaskWithResult(() => faceManager.Features.WriteFeatureAsync(featureBytes, type, userName, WrapProgress(progress)), success, error);
        }

        public void ReadUsbUvcParameters(Action<UsbUvcParameters> success, Action<string> error)
        {
            RunTaskWithResult(() => faceManager.Uvc.ReadUsbUvcParametersAsync(), success, error);
        }

        public void SetUsbUvcParameters(UsbUvcParameters parameters, Action<FaceReply> success, Action<string> error)
        {
            RunTaskWithResult(() => faceManager.Uvc.SetUsbUvcParametersAsync(parameters), success, error);
        }

        public void SetFaceLocationDisplay(bool visible, Action<FaceReply> success, Action<string> error)
        {
            RunTaskWithResult(() => faceManager.Uvc.SetFaceLocationDisplayAsync(visible), success, error);
        }

        public void SetRgbLevel(byte level, Action<FaceReply> success, Action<string> error)
        {
            RunTaskWithResult(() => faceManager.Uvc.SetRgbLevelAsync(level), success, error);
        }

        public void SetDuplicateCheck(bool enableCheck, Action<FaceReply> success, Action<string> error)
        {
            RunTaskWithResult(() => faceManager.Uvc.SetDuplicateCheckAsync(enableCheck), success, error);
        }

        public void ReadDuplicateCheck(Action<bool> success, Action<string> error)
        {
            RunTaskWithResult(() => faceManager.Uvc.ReadDuplicateCheckAsync(), success, error);
        }

        public void SetReleaseEncryptionKey(byte[] key16, Action<FaceReply> success, Action<string> error)
        {
            // key16 is not checked for length here. Any rejection by the manager arrives as an
            // error message.
            RunTaskWithResult(() => faceManager.Encryption.SetReleaseEncryptionKeyAsync(key16), success, error);
        }

        public void SetDebugEncryptionKey(byte[] key16, Action<FaceReply> success, Action<string> error)
        {
            RunTaskWithResult(() => faceManager.Encryption.SetDebugEncryptionKeyAsync(key16), success, error);
        }

        public void InitEncryption(byte[] seed4, byte mode, Action<FaceReply> success, Action<string> error)
        {
            // seed4 and mode are passed through unchanged. As with the keys, any validation error
            // comes back through the error callback.
            RunTaskWithResult(() => faceManager.Encryption.InitEncryptionAsync(seed4, mode), success, error);
        }

        public void EnableEncryption(IFaceModuleCrypto crypto, Action success, Action<string> error)
        {
            // EnableEncryption and DisableEncryption are synchronous on the manager, so they use
            // RunAction.
            RunAction(() => faceManager.Encryption.EnableEncryption(crypto), success, error);
        }

        public void DisableEncryption(Action success, Action<string> error)
        {
            RunAction(faceManager.Encryption.DisableEncryption, success, error);
        }

        /// <summary>
        /// Runs the action on the calling thread before returning. If it throws, success is never
        /// posted. An exception raised while posting success also lands in the catch and is
        /// reported as an error.
        /// </summary>
        private static void RunAction(Action action, Action success, Action<string> error)
        {
            try
            {
                action();
                PostSuccess(success);
            }
            catch (Exception ex)
            {
                PostError(error, ex);
            }
        }

        /// <summary>
        /// This is async void, so callers cannot await it. Every exception is caught here,
        /// including one thrown by action() before it returns a Task. As a result, nothing
        /// propagates out of the async void method.
        /// </summary>
        private static async void RunTask(Func<Task> action, Action success, Action<string> error)
        {
            try
            {
                await action();
                PostSuccess(success);
            }
            catch (Exception ex)
            {
                PostError(error, ex);
            }
        }

        /// <summary>
        /// Works like RunTask but passes the awaited value on. A null result is still delivered to
        /// success, not treated as a failure.
        /// </summary>
        private static async void RunTaskWithResult<T>(Func<Task<T>> action, Action<T> success, Action<string> error)
        {
            try
            {
                T result = await action();
                PostResult(success, result);
            }
            catch (Exception ex)
            {
                PostError(error, ex);
            }
        }

        private static void PostSuccess(Action success)
        {
            // A null success callback skips posting. The operation has already run either way.
            if (success == null)
                return;
            FaceModuleMainThreadDispatcher.Post(success);
        }

        private static void PostResult<T>(Action<T> success, T result)
        {
            if (success == null)
                return;
            // The lambda captures result, so the value delivered is the one the task produced,
            // even though the call runs later on the dispatcher.
            FaceModuleMainThreadDispatcher.Post(() => success(result));
        }

        private static void PostError(Action<string> error, Exception exception)
        {
            if (error == null)
                return;
            // Only Message is read, and it is read before posting, so the closure holds a string
            // rather than the exception. The stack trace and inner exceptions are not passed to
            // the caller.
            string message = exception.Message;
            FaceModuleMainThreadDispatcher.Post(() => error(message));
        }

        private static Action<int, int> WrapProgress(Action<int, int> progress)
        {
            if (progress == null)
                return null;
            // Each report becomes its own posted call. For example, reports (512, 2048) and then
            // (1024, 2048) queue two separate invocations. The reporting code returns immediately,
            // without waiting for the caller's progress handler to run.
            return (sent, total) => FaceModuleMainThreadDispatcher.Post(() => progress(sent, total));
        }
    }
}
