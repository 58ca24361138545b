using Briraria.Delo.Meetings.Model;
using Briraria.Delo.Meetings.Services.Security;
using Briraria.Delo.Platform.Storage.Services;
using Briraria.Platform.Storage;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using Briraria.Delo.Platform.Storage.Extensions;

namespace Briraria.Delo.Meetings.Extensions
{
    /// <summary>
    /// Методы расширения для сервиса DataContextHelper.
    /// </summary>
    public static class DataContextHelperServiceExtensions
    {
        #region Получение кэш-объекта MtgMeetingSecurityService

        /// <summary>
        /// Получить сервис работы с правами доступа к собранию.
        /// </summary>
        /// <param name="dataContextHelper">Расширяемый сервис.</param>
        /// <param name="mtgMeeting">Собрание.</param>
        /// <returns>Сервис работы с правами доступа к собранию.</returns>
        public static MtgMeetingSecurityService MtgMeetingSecurity(
            this DataContextHelperService dataContextHelper, IMtgMeeting mtgMeeting)
        {
            // Blocks on the task with Result; the factory completes synchronously through
            // Task.FromResult, and the service is cached per meeting by the helper.
            return dataContextHelper.GetServiceAsync<MtgMeetingSecurityService, IMtgMeeting>(mtgMeeting, dch =>
            {
                var userRightsHelper = dch.UserRightsHelper();
                return Task.FromResult(new MtgMeetingSecurityService(dch, userRightsHelper, mtgMeeting));
            }).Result;
        }

        #endregion

        #region Получение вложений собраний по ссылкам IMtgReference

        /// <summary>
        /// Получить список файлов-ссылок для заданного родительского объекта.
        /// </summary>
        /// <param name="dbHelper">Расширяемый сервис.</param>
        /// <param name="obj">Владелец ссылки.</param>
        /// <param name="parentColumnName">Наименование родительской сущности.</param>
        /// <param name="cancellationToken">Токен отмены.</param>
        /// <param name="ownerKind">Тип владельца ссылки.</param>
        /// <param name="cacheUse">Признак использования кэша.</param>
        /// <returns>Коллекция ссылок.</returns>
        public static async Task<IEnumerable<IMtgLink>> GetMtgLinkListAsync(
            this DataContextHelperService dbHelper, IKeyedEntity obj, string parentColumnName, string ownerKind,
            CancellationToken cancellationToken = default, CacheUse cacheUse = CacheUse.Default)
        {
            // Filters links by OwnerKind so one owner key can be shared by meetings, issues and
            // participants without mixing their links.
            return await dbHelper.GetCollectionAsync<IMtgLink>(isnProperty: "IsnOwner",
                isnPropertyForFilter: "Owner", parentColumnName: parentColumnName, parent: obj,
                parentPropertyName: "MtgLinks", nullable: false,
                cancellationToken: cancellationToken, cacheUse: cacheUse, "OwnerKind", ownerKind);
        }

        /// <summary>
        /// Получить список файлов-ссылок для заданного родительского объекта.
        /// </summary>
        /// <param name="dbHelper">Расширяемый сервис.</param>
        /// <param name="obj">Владелец ссылки.</param>
        /// <param name="parentColumnName">Наименование родительской сущности.</param>
        /// <param name="cancellationToken">Токен отмены.</param>
        /// <param name="kindDoc">Вид документа.</param>
        /// <param name="cacheUse">Признак использования кэша.</param>
        /// <returns>Коллекция ссылок.</returns>
        public static async Task<IEnumerable<IMtgLink>> GetMtgLinkListAsync(
            this DataContextHelperService dbHelper, IKeyedEntity obj, string parentColumnName, long? kindDoc,
            CancellationToken cancellationToken = default, CacheUse cacheUse = CacheUse.Default)
        {
            // Unlike the owner overload, links are matched by IsnRefDoc and KindDoc, with no owner
            // filter and no parent navigation property to populate.
            return await dbHelper.GetCollectionAsync<IMtgLink>(isnProperty: "IsnRefDoc",
                isnPropertyForFilter: null, parentColumnName: parentColumnName, parent: obj,
                parentPropertyName: null, nullable: false,
                cancellationToken: cancellationToken, cacheUse: cacheUse,
                "KindDoc", kindDoc);
        }

        #endregion

        #region Получение собрания по ссылке

        /// <summary>
        /// Получить собрание из ссылки с учетом разных типов собраний и полиморфных ссылок
        /// </summary>
        /// <param name="dbHelper">Контекст базы данных для кэширования.</param>
        /// <param name="mtgLink">Ссылка</param>
        /// <param name="cancellationToken">Токен отмены.</param>
        /// <returns>Собрание</returns>
        public static async Task<IMtgMeeting> GetMtgMeetingFromLinkAsync(
            this DataContextHelperService dbHelper,
            IMtgLink mtgLink,
            CancellationToken cancellationToken = default)
        {
            // OwnerKind selects which entity IsnOwner points to, so an empty value makes the link
            // unresolvable.
            if (string.IsNullOrEmpty(mtgLink.OwnerKind))
                throw new System.InvalidOperationException("Invalid state of MtgLink. OwnerKind is empty.");

            IMtgMeeting res = null;

            // An OwnerKind other than the three known values falls through and returns null.
            switch (mtgLink.OwnerKind)
            {
                case Constants.MtgLinkOwnerKind.Meeting:
                    // A positive IsnOwner means the owner is stored and is loaded by key;
                    // otherwise the in-memory Owner object is used, as for an owner not yet saved.
                    if (mtgLink.IsnOwner > 0)
                        res = await dbHelper.GetEntityByPrimaryKeyAsync<IMtgMeeting>(mtgLink.IsnOwner, cancellationToken);
                    else
                        res = (IMtgMeeting)mtgLink.Owner;
                    break;

                case Constants.MtgLinkOwnerKind.Issue:
                    var issue = mtgLink.IsnOwner > 0 ?
                        await dbHelper.GetEntityByPrimaryKeyAsync<IMtgIssue>(mtgLink.IsnOwner, cancellationToken)
                        : (IMtgIssue)mtgLink.Owner;
                    // An issue reaches its meeting through the MtgMeeting reference, so one more
                    // lookup is needed.
                    res = await dbHelper.GetEntityFromReferenceAsync(issue, p => p.MtgMeeting, cancellationToken);
                    break;

                case Constants.MtgLinkOwnerKind.Participant:
                    var participant = mtgLink.IsnOwner > 0 ?
                        await dbHelper.GetEntityByPrimaryKeyAsync<IMtgParticipant>(mtgLink.IsnOwner, cancellationToken)
                        : (IMtgParticipant)mtgLink.Owner;
                    // Participants are resolved to their meeting the same way as issues.
                    res = await dbHelper.GetEntityFromReferenceAsync(participant, p => p.MtgMeeting, cancellationToken);
                    break;
            }

            return res;
        }

        #endregion
    }
}
