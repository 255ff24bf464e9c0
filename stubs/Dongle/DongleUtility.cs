// 스텁(stand-in): 제조사의 USB 라이선스 동글 라이브러리 "Dongle" 대신 쓰는 대체 코드.
// 동글 장치를 구할 수 없으므로 인증은 항상 거부된다 (VerifyState.Fail).
namespace Dongle
{
    public enum VerifyState
    {
        Success,
        Fail
    }

    public class VerifyResult
    {
        public VerifyState VerifyState { get; set; }
    }

    public static class DongleUtility
    {
        //-----------------------------------------------------------------------    
        // Method     : VerifyDongle  
        // Parameters : string public_key
        //            : string licence_file
        /// <summary>
        /// 동글 인증. 장치가 없으므로 항상 거부.
        /// </summary>
        public static VerifyResult VerifyDongle(string public_key, string licence_file)
        {
            return new VerifyResult() { VerifyState = VerifyState.Fail };
        }
    }
}
