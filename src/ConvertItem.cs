/*
 * One dropped file in the conversion list, with its processing status and a message that shows
 * elapsed time while a job runs.
 */
namespace TiffConverter
{
    public class ConvertItem
    {
        public string FilePath { get; set; }

        public enum ConvertStatus
        {
            Waiting,    // 待機中
            ThumbnailCreating,      // サムネイル作成中
            ThumbnailCreated,      // サムネイル作成完了
            Converting, // 変換中
            Uploading,  // アップロード中（未使用）
            Converted,  // 変換済み
            Cancelled,  // 中断
            Error       // エラー
        }
        public ConvertStatus Status { get; set; }

        public string MessageText { get; set; }

        public ConvertItem(string file)
        {
            this.FilePath = file;
            this.Status = ConvertStatus.Waiting;
            this.MessageText = "";
        }
        /// <summary>
        /// Copy constructor. The main window writes a fresh copy into a list slot so the collection
        /// reports a replace and the row redraws, since this class raises no change events itself.
        /// </summary>
        public ConvertItem(ConvertItem item)
        {
            this.FilePath = item.FilePath;
            this.Status = item.Status;
            this.MessageText = item.MessageText;
        }
    }
}
