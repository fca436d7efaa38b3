/*
 * Holds one room with its key id, its Dutch and English descriptions, and operator and room id
 * fields that stay zero unless set.
 */
using System.ComponentModel.DataAnnotations;

namespace SelviNo.Data
{
    public class Kamer
    {
        /// <summary>
        /// Marks the room id as the key of the entity.
        /// </summary>
        [Key]
        public int Room_Room_ID { get; set; }
        public string Room_Description_Dutch { get; set; } = "";
        public string Room_Description_English { get; set; } = "";
        public int Operator_Operator_ID { get; set; } = 0;
        public int Operator_Profession_ID { get; set; } = 0;
        public int Operator_Card_ID { get; set; } = 0;
        public int Operator_OperatorRooms_ID { get; set; } = 0;
        public int OperatorRooms_Operator_ID { get; set; } = 0;
        public int OperatorRooms_Room_ID { get; set; } = 0;
    }
}
