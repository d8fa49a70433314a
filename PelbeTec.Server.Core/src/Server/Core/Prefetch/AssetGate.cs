using PelbeTec.Server.Core.Content;

namespace PelbeTec.Server.Core.Prefetch;

/// <summary>
/// Một tệp trong <c>Assets/</c> có được phát ra ngoài hay không.
/// </summary>
public static class AssetGate
{
    /// <summary>Trạng thái môn thi đang bị giữ cho đến giờ mở đề.</summary>
    public const string ClosedStatus = "Prepare";

    /// <summary>
    /// <c>true</c> nếu tệp được dùng bởi ít nhất một môn đang mở.
    /// <para>Một tệp chỉ thuộc các môn đang <c>Prepare</c> thì KHÔNG được công bố. Đây là nguyên tắc
    /// mặc định từ chối.</para>
    /// </summary>
    public static bool IsPublic(AssetManifestSet manifests, ExamCatalog catalog, string fileName)
    {
        // With no catalog, nothing is published.
        if (catalog is null)
        {
            return false;     // chưa có ca thi ⇒ không phục vụ gì
        }

        if (!manifests.SubjectsByAsset.TryGetValue(fileName, out var subjects))
        {
            return false;     // không thuộc đề nào ⇒ không phát ra
        }

        foreach (var subjectId in subjects)
        {
            // A subject that is in the manifest but not in the catalog does not count as open.
            if (catalog.Subjects.TryGetValue(subjectId, out var subject) && subject.Status != ClosedStatus)
            {
                return true;  // được dùng bởi ít nhất một đề đang MỞ
            }
        }

        return false;         // toàn bộ thuộc môn đang khóa
    }
}
