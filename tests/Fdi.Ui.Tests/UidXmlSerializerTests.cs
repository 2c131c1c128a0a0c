/*
 * Checks UidXmlSerializer on a UID layout. A menu holding a menu reference, a parameter, an action
 * and plain text serializes and deserializes with its item types, values and order kept. A
 * document whose Menu Style is "Bogus" is rejected.
 */
using Fdi.Ui.DataModel;
using Xunit;

namespace Fdi.Ui.Tests
{
    public class UidXmlSerializerTests
    {
        [Fact]
        public void LayoutRoundTripsAndIsValidatedBySchema()
        {
            var menu = new MenuT
            {
                NodePath = "/device_root_menu", Label = "Device", Style = MenuStyleT.Menu, StyleSpecified = true,
                ItemList = new object[]
                {
                    new MenuReferenceT { NodePath = "/process_variables", Label = "PV", Style = MenuStyleT.Window, StyleSpecified = true },
                    new ParameterT { NodePath = "/pv", Label = "PV", Unit = "kPa", Value = new VariantT { Item = 1.5f, ItemElementName = FdiVariantType.Float } },
                    new ActionT { NodePath = "/zero_trim", Label = "Zero" },
                    "text"
                }
            };
            string xml = UidXmlSerializer.Serialize(new UidLayoutInformation { Item = menu });

            var back = (MenuT)UidXmlSerializer.Deserialize(xml, true, null).Item;

            Assert.Equal(MenuStyleT.Menu, back.Style);
            Assert.Equal("/process_variables", ((MenuReferenceT)back.ItemList[0]).NodePath);
            // The float keeps both its value and its variant kind through the round trip.
            Assert.Equal(1.5f, ((ParameterT)back.ItemList[1]).Value.Item);
            Assert.Equal(FdiVariantType.Float, ((ParameterT)back.ItemList[1]).Value.ItemElementName);
            // A plain string item comes back as a string at the same index.
            Assert.Equal("text", back.ItemList[3]);
        }

        [Fact]
        public void DocumentNotMeetingSchemaIsRejected()
        {
            // Deserialize returns null rather than throwing for a document it rejects.
            Assert.Null(UidXmlSerializer.Deserialize("<UidLayoutInformation><Menu Style=\"Bogus\" /></UidLayoutInformation>", true, null));
        }
    }
}
