/*
 * Translates WPF message box button sets and icons into the uDTM message enums, and uDTM dialog
 * answers back into a WPF MessageBoxResult. Each method is an independent switch that starts from
 * a default value and returns it unchanged when no case matches.
 */
namespace AIR20H.Ui
{
    using System.Windows;
    using uDTM.DataTypes;
    using MessageButtons = uDTM.DataTypes.MessageButtons;

    internal class Extensions
    {
        public static MessageButtons ConvertToFdtMessageButtons(MessageBoxButton winMsgBoxBtn)
        {
            // All four WPF button sets have a case, so this Ok default is returned only for a
            // value outside them.
            MessageButtons fdtMsgBoxBtn = MessageButtons.Ok;
            switch (winMsgBoxBtn)
            {
                case MessageBoxButton.OK:
                    fdtMsgBoxBtn = MessageButtons.Ok;
                    break;

                case MessageBoxButton.OKCancel:
                    fdtMsgBoxBtn = MessageButtons.OkCancel;
                    break;

                case MessageBoxButton.YesNo:
                    fdtMsgBoxBtn = MessageButtons.YesNo;
                    break;

                case MessageBoxButton.YesNoCancel:
                    fdtMsgBoxBtn = MessageButtons.YesNoCancel;
                    break;
            }

            return fdtMsgBoxBtn;
        }

        public static MessageType ConvertToFdtMessageType(MessageBoxImage winMsgBoxType)
        {
            // MessageBoxImage.None falls through and keeps Information. In WPF, Error and Stop
            // share Hand's value and Warning shares Exclamation's, so those names map to Error and
            // Warning too.
            MessageType fdtMsgBoxType = MessageType.Information;
            switch (winMsgBoxType)
            {
                case MessageBoxImage.Exclamation:
                    fdtMsgBoxType = MessageType.Warning;
                    break;
                case MessageBoxImage.Asterisk:
                    fdtMsgBoxType = MessageType.Information;
                    break;
                case MessageBoxImage.Question:
                    fdtMsgBoxType = MessageType.Question;
                    break;
                case MessageBoxImage.Hand:
                    fdtMsgBoxType = MessageType.Error;
                    break;
            }

            return fdtMsgBoxType;
        }

        public static MessageBoxResult ConvertToWinMsgBoxResult(ResultMessage fdtMsgBoxResult)
        {
            // Any answer without a case below, such as one outside these four, is returned as
            // Cancel, so the caller treats it as a dismissed dialog.
            MessageBoxResult msgBoxResult = MessageBoxResult.Cancel;
            switch (fdtMsgBoxResult)
            {
                case ResultMessage.Cancel:
                    msgBoxResult = MessageBoxResult.Cancel;
                    break;
                case ResultMessage.No:
                    msgBoxResult = MessageBoxResult.No;
                    break;
                case ResultMessage.Yes:
                    msgBoxResult = MessageBoxResult.Yes;
                    break;
                case ResultMessage.Ok:
                    msgBoxResult = MessageBoxResult.OK;
                    break;
            }
            return msgBoxResult;
        }
    }
}
