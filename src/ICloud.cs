/*
 * Declares the cloud calls: pushing and pulling rows under a secret, putting and taking a blob by
 * slot, and claiming a link code.
 */
using System.Collections.Generic;
using System.Web.Script.Serialization;

namespace Clipbook {
/// <summary>
/// クラウドの口。
/// </summary>
public interface ICloud {
    int Push(string secret, List<CloudRow> rows);      // 置けた数
    List<CloudRow> Pull(string secret, long since, out long last);
    void HandoffPut(string slot, byte[] blob);
    byte[] HandoffTake(string slot);
    bool LinkClaim(string secret, string code);
}

}
