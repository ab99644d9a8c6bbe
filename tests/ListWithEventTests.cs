using System;
using USBHIDDRIVER.List;
using Xunit;

namespace QuavelorDriver.Tests
{
    public class ListWithEventTests
    {
        [Fact]
        public void Add_raises_Changed_with_the_item_stored_until_the_handler_is_removed()
        {
            ListWithEvent list = new ListWithEvent();
            byte[] report = new byte[33];
            int calls = 0;
            bool stored = false;
            // Records whether the item is already in the list when Changed fires.
            EventHandler handler = (sender, e) => { calls++; stored = ((ListWithEvent)sender).Contains(report); };

            list.Changed += handler;
            list.Add(report);
            list.Changed -= handler;
            // Without a handler, Add still stores the item but nothing is called.
            list.Add(new byte[33]);

            Assert.Equal(1, calls);
            Assert.True(stored);
            Assert.Equal(2, list.Count);
        }
    }
}
