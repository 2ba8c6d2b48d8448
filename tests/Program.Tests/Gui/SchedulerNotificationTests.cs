using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using DorviLin;
using ralveto;
using Scheduler.Gui.Controls;
using Scheduler.Gui.Extensions;
using Scheduler.Proto;
using Xunit;

namespace Program.Tests.Gui
{
    /// <summary>
    /// A notification the service sends (ToastNotificationService's request, its args as on the wire) reaches the
    /// scheduler app's notification service, whose subscriber (the notification centre) lists it once per text and level.
    /// The centre itself is a WPF control: its listing rule (ShowSchedulerNotification) is followed here on its items.
    /// </summary>
    public class SchedulerNotificationTests
    {
        static readonly vim.AppOp.Context Ctx = new vim.AppOp.Context("SchedulerGui");

        [Fact]
        public async Task NotificationReceivedIsListedOnceAndReportedHandled()
        {
            var service = new GuiToastNotificationService();
            var listed = new List<Notification>();
            service.Notified += args =>
            {
                args.Handled = true;
                var notification = new Notification { Message = args.Message, Level = (MessageLevel)args.Level };
                if (!listed.Any(n => n.SameAs(notification)))
                    listed.Add(notification);
            };

            var sent = new ToastNotificationArgs { Message = "Task 'Nightly tower' duplicated", Level = ToastNotificationLevel.Information };
            var (r, res) = await service.RequestNotifyAsync(null, null, Ctx, ToastNotificationArgs.Deserialize(ToastNotificationArgs.SerializeToBytes(sent)));
            await service.RequestNotifyAsync(null, null, Ctx, ToastNotificationArgs.Deserialize(ToastNotificationArgs.SerializeToBytes(sent)));

            Assert.Equal(RPC.Result.Ok, r);
            Assert.True(res.val);
            var item = Assert.Single(listed);
            Assert.Equal("Task 'Nightly tower' duplicated", item.Message);
            Assert.Equal(MessageLevel.Info, item.Level);
        }

        [Fact]
        public async Task NotificationNobodyHandlesIsReportedAsNotDelivered()
        {
            var (r, res) = await new GuiToastNotificationService().RequestNotifyAsync(null, null, Ctx, new ToastNotificationArgs { Message = "x" });

            Assert.Equal(RPC.Result.TimeoutError, r);
            Assert.False(res.val);
        }

        [Fact]
        public void SameTextAndLevelIsTheSameNotificationYetEachItemIsItsOwn()
        {
            var a = new Notification { Message = "Saved", Level = MessageLevel.Info };
            var b = new Notification { Message = "Saved", Level = MessageLevel.Info };

            Assert.True(a.SameAs(b));
            Assert.NotEqual(a, b);
            Assert.False(a.SameAs(new Notification { Message = "Saved", Level = MessageLevel.Success }));
        }
    }
}
