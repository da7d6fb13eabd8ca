using System;
using System.Xml.Linq;
using CommonUtils.Extensions;

namespace MediaIntegration.Infrastructure.Repositories.CacheRepositories.Caches.MPs.Queries
{
    /// <summary>
    ///     Подзапросы для выборки спотов задиспетченных на 11-й подчиненный плеер
    /// </summary>
    public static class SpotQueryHelper
    {
        /// <summary>
        /// Temporary ad block record that travels to and from the database as a single
        /// &lt;block&gt; element.
        /// </summary>
        public class TmpBlock
        {
            public int id { get; set; }

            public DateTime date { get; set; }

            public short block_number { get; set; }

            public int block_duration { get; set; }

            public int? block_free_time { get; set; }

            public TimeSpan? block_time { get; set; }

            public int clock_id { get; set; }

            public int grid_block_id { get; set; }

            /// <summary>
            /// Представление в виде XML
            /// </summary>
            /// <remarks>
            ///     Полезно для сериализации и передачи в базу в виде XML
            /// </remarks>
            /// <returns></returns>
            public XElement ToXElement()
            {
                // A null content item is skipped by XElement, so block_free_time and block_time
                // appear only when they have a value.
                return new XElement("block",
                    new XAttribute("id", id),
                    new XAttribute("date", date),
                    new XAttribute("block_number", block_number),
                    new XAttribute("block_duration", block_duration),
                    block_free_time == null ? null : new XAttribute("block_free_time", block_free_time),
                    block_time == null ? null : new XAttribute("block_time", block_time),
                    new XAttribute("clock_id", clock_id),
                    new XAttribute("grid_block_id", grid_block_id)
                );
            }

            /// <summary>
            /// Создать класс из элемента XElement
            /// </summary>
            /// <remarks>
            ///     Полезно для сериализации из базы в виде XML и дальнейшей работы с объектом без работы с базой
            /// </remarks>
            /// <param name="element">Представление класса в виде XElement</param>
            /// <returns></returns>
            public static TmpBlock FromXElement(XElement element)
            {
                // Only block_free_time and block_time are read with nullable converters; every
                // other attribute is expected on the element.
                return new TmpBlock {
                    id = element.Attribute("id").ToInt(),
                    date = element.Attribute("date").ToDateTime(),
                    block_number = element.Attribute("block_number").ToShort(),
                    block_duration = element.Attribute("block_duration").ToInt(),
                    block_free_time = element.Attribute("block_free_time").ToIntNullable(),
                    block_time = element.Attribute("block_time").ToTimeSpanNullable(),
                    clock_id = element.Attribute("clock_id").ToInt(),
                    grid_block_id = element.Attribute("grid_block_id").ToInt()
                };
            }
        }

        /// <summary>
        /// Temporary spot record, serialized as a &lt;spot&gt; element and tied to its block by
        /// tmp_block_id.
        /// </summary>
        public class TmpSpot
        {
            public int id { get; set; }

            public int tmp_block_id { get; set; }

            public int ph_id { get; set; }

            public DateTime date { get; set; }

            public int duration { get; set; }

            public int? old_duration { get; set; }

            public int mp_position_id { get; set; }

            public int out_mp_phonogram_id { get; set; }

            public int out_db_state { get; set; }

            /// <summary>
            /// Представление в виде XML
            /// </summary>
            /// <remarks>
            /// Полезно для сериализации и передачи в базу в виде XML
            /// </remarks>
            /// <returns></returns>
            public XElement ToXElement()
            {
                // Attributes are looked up by name, so their order here need not match
                // FromXElement.
                return new XElement("spot",
                    new XAttribute("id", id),
                    new XAttribute("mp_position_id", mp_position_id),
                    new XAttribute("tmp_block_id", tmp_block_id),
                    new XAttribute("ph_id", ph_id),
                    new XAttribute("date", date),
                    new XAttribute("duration", duration),
                    old_duration == null ? null : new XAttribute("old_duration", old_duration),
                    new XAttribute("out_mp_phonogram_id", out_mp_phonogram_id),
                    new XAttribute("out_db_state", out_db_state)
                );
            }

            /// <summary>
            /// Создать класс из элемента XElement
            /// </summary>
            /// <remarks>
            ///     Полезно для сериализации из базы в виде XML и дальнейшей работы с объектом без работы с базой
            /// </remarks>
            /// <param name="element">Представление класса в виде XElement</param>
            /// <returns></returns>
            public static TmpSpot FromXElement(XElement element)
            {
                // old_duration is the only attribute read as optional.
                return new TmpSpot {
                    id = element.Attribute("id").ToInt(),
                    mp_position_id = element.Attribute("mp_position_id").ToInt(),
                    tmp_block_id = element.Attribute("tmp_block_id").ToInt(),
                    ph_id = element.Attribute("ph_id").ToInt(),
                    date = element.Attribute("date").ToDateTime(),
                    duration = element.Attribute("duration").ToInt(),
                    old_duration = element.Attribute("old_duration").ToIntNullable(),
                    out_mp_phonogram_id = element.Attribute("out_mp_phonogram_id").ToInt(),
                    out_db_state = element.Attribute("out_db_state").ToInt()
                };
            }
        }
    }
}
